// Stand-in for the company's web API: the user's expenses and purchase orders (photos kept as blobs)
// and the variable purchase order item receipts.
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

public static class MoneyEndpoints
{
    const int VariableItemReceiptFiles = 10; // CFileAttachment.eRecordType.COMMITMENT_VARIABLE_ITEM_RECEIPT

    public static void Map(Routes routes)
    {
        // CExpense: the user's expenses (wrapped); save body {RowKey, Vendor, Type, Date (epoch ms), Amount,
        // Description, PictureURL}; delete by ExpenseGUID (= RowKey). The app builds "Expenses//SaveExpense".
        routes.Get("/Expenses/GetExpenses", r => J.Wrapped(Mine(r, "Expenses")));
        routes.Post("/Expenses/SaveExpense", r =>
        {
            var body = r.BodyObject;
            string rowKey = J.Str(body, "RowKey");
            var expense = rowKey.Length > 0
                ? Mine(r, "Expenses").FirstOrDefault(e => J.Str(e, "RowKey") == rowKey) ?? throw new ApiError(404, $"Expense {rowKey} not found")
                : Add(r, "Expenses", new JObject { ["RowKey"] = Guid.NewGuid().ToString() });
            expense["Vendor"] = J.Str(body, "Vendor");
            expense["Type"] = J.Int(body, "Type");
            expense["Date"] = Date(body["Date"]);
            expense["Amount"] = J.Num(body, "Amount");
            expense["Description"] = J.Str(body, "Description");
            SetPicture(r, expense, J.Str(body, "PictureURL"));
            return Message(J.Str(expense, "RowKey"));
        });
        routes.Delete("/Expenses/DeleteExpense", r =>
        {
            var expense = Mine(r, "Expenses").FirstOrDefault(e => J.Str(e, "RowKey") == r.Query("ExpenseGUID"))
                          ?? throw new ApiError(404, $"Expense {r.Query("ExpenseGUID")} not found");
            expense["IsDeleted"] = true;
            return Message(J.Str(expense, "RowKey"));
        });

        // CPurchaseOrder (written on CExpense's pattern): the user's POs (wrapped); save body {CommitmentID, CommitmentNumber,
        // Job, VendorName, Description, CommitmentDate (epoch ms or date), TotalOriginal, PictureURL} answers
        // {"Message": "\"<CommitmentNumber>\""} (no PictureURL: photo unchanged); a PO is known by its CommitmentID, else by
        // its CommitmentNumber (the app learns only the number of a PO it created); delete likewise.
        routes.Get("/PurchaseOrders/GetPurchaseOrders", r => J.Wrapped(Mine(r, "PurchaseOrders")));
        routes.Post("/PurchaseOrders/SavePurchaseOrder", r =>
        {
            var body = r.BodyObject;
            int id = J.Int(body, "CommitmentID");
            string number = J.Str(body, "CommitmentNumber");
            var order = id > 0 || number.Length > 0
                ? Mine(r, "PurchaseOrders").FirstOrDefault(p => id > 0 ? J.Int(p, "CommitmentID") == id : J.Str(p, "CommitmentNumber") == number)
                  ?? throw new ApiError(404, $"Purchase order {(id > 0 ? id.ToString() : number)} not found")
                : NewPurchaseOrder(r, r.RequireJob(J.Str(body, "Job")));
            order["VendorName"] = J.Str(body, "VendorName");
            order["Description"] = J.Str(body, "Description");
            if (body["CommitmentDate"] != null || order["CommitmentDate"] == null) order["CommitmentDate"] = Date(body["CommitmentDate"]);
            if (J.Int(order, "MobileAppCanEditAmount") != 0) order["TotalOriginal"] = J.Num(body, "TotalOriginal");
            if (body["PictureURL"] != null) SetPicture(r, order, J.Str(body, "PictureURL"));
            return Message(J.Str(order, "CommitmentNumber"));
        });
        routes.Delete("/PurchaseOrders/DeletePurchaseOrder", r =>
        {
            var order = Mine(r, "PurchaseOrders").FirstOrDefault(p => J.Int(p, "CommitmentID").ToString() == r.Query("CommitmentID")
                                                                      || J.Str(p, "CommitmentNumber") == r.Query("CommitmentNumber"))
                        ?? throw new ApiError(404, $"Purchase order {r.Query("CommitmentID")}{r.Query("CommitmentNumber")} not found");
            order["IsDeleted"] = true;
            return Message(J.Str(order, "CommitmentNumber"));
        });

        // CVariableItemReceipt.GetVariableItemReceiptList: GetVariableItemReceipts?Job= (wrapped), with Details and files.
        routes.Get("/VariablePurchaseOrders/GetVariableItemReceipts", r => J.Wrapped(r.Items("VariableItemReceipts")
            .Where(v => J.Str(v, "Job") == r.Query("Job") && !J.Bool(v, "Deleted"))
            .Select(v =>
            {
                var view = (JObject)v.DeepClone();
                view["FileAttachments"] = new JArray(r.Items("Files")
                    .Where(f => J.Int(f, "RecordType") == VariableItemReceiptFiles && J.Int(f, "RecordID") == J.Int(v, "ReceiptID") && !J.Bool(f, "Deleted"))
                    .Select(f => r.Store.Files.View(f, r.BaseUrl)));
                return view;
            })));
    }

    /// <summary>The user's own, not deleted, records of a collection ("Owner" = username).</summary>
    static IEnumerable<JObject> Mine(Req r, string collection) =>
        r.Items(collection).Where(x => J.Str(x, "Owner") == r.User.Username && !J.Bool(x, "IsDeleted"));

    static JObject Add(Req r, string collection, JObject record)
    {
        record["Owner"] = r.User.Username;
        record["IsDeleted"] = false;
        record["ImageGUID"] = "";
        r.Col(collection).Add(record);
        return record;
    }

    static JObject NewPurchaseOrder(Req r, JObject job)
    {
        var orders = r.Items("PurchaseOrders").ToList();
        int next = orders.Count(p => J.Str(p, "Job") == J.Str(job, "JobNumber")) + 1;
        return Add(r, "PurchaseOrders", new JObject
        {
            ["CommitmentID"] = J.NextId(orders, "CommitmentID"),
            ["CommitmentNumber"] = $"{J.Str(job, "JobNumber")}-PO-{next:D3}",
            ["Job"] = job["JobNumber"], ["JobName"] = job["JobName"], ["MobileAppCanEditAmount"] = 1,
        });
    }

    /// <summary>Dates come as epoch milliseconds (CDateHelper.ReturnDateAsEpochTime) or as a date string.</summary>
    static string Date(JToken value) => value?.Type switch
    {
        JTokenType.Integer or JTokenType.Float => DateTime.UnixEpoch.AddMilliseconds((double)value).ToString("yyyy-MM-ddTHH:mm:ss"),
        JTokenType.String when value.ToString().Length > 0 => value.ToString(),
        _ => J.Now(),
    };

    /// <summary>PictureURL: a data URI (new photo), "img/" (photo removed), or the photo's own blob URL (kept).</summary>
    static void SetPicture(Req r, JObject record, string picture)
    {
        if (FileStore.Decode(picture) is { } bytes)
        {
            record["ImageGUID"] = r.Store.Files.Put(bytes, "image/jpeg");
            var size = Images.Size(bytes);
            record["ImageAspectRatio"] = size == null ? 1 : Math.Round((double)size.Value.Width / size.Value.Height, 4);
        }
        else if (Regex.Match(picture, @"([^/]+?)(_\d+)?\.jpe?g$") is { Success: true } m && r.Store.Files.Get(m.Groups[1].Value) != null)
            record["ImageGUID"] = m.Groups[1].Value;
        else
            record["ImageGUID"] = "";
    }

    static IResult Message(string value) => J.Plain(new JObject { ["Message"] = JsonConvert.SerializeObject(value) });
}
