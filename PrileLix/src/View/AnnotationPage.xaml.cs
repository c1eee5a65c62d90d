/*
 * Provides a modal page for drawing freehand strokes over an image file and saving the result back
 * over that file. The constructor and OnAppearing load the image into BitMapToSave, and touch
 * events build SKPath strokes keyed by touch id. Each touch step redraws every stroke onto
 * BitMapToSave in UpdateBitmap and then invalidates the canvas view. OnCanvasViewPaintSurface
 * scales BitMapToSave to fit the canvas and draws it. Saving encodes BitMapToSave as JPEG,
 * overwrites the file, clears the image cache for that path and closes the page.
 */
using FFImageLoading.Forms;
using PrileLix.DependencyServices;
using PrileLix.Drawing;
using PrileLix.Utility;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnnotationPage : ContentPage
    {

        private SKBitmap BitMapToSave;
        private byte[] ByteArrayOfFile;
        /// <summary>
        /// Strokes still being drawn, keyed by touch id, so several fingers can draw separate paths
        /// at once.
        /// </summary>
        private Dictionary<long, SKPath> InProgressPaths = new Dictionary<long, SKPath>();
        private List<SKPath> CompletedPaths = new List<SKPath>();
        /// <summary>
        /// Brush for each completed path, keyed by the path's native handle; UpdateBitmap looks up
        /// every entry of CompletedPaths here, so the two collections must be filled and cleared
        /// together.
        /// </summary>
        private Dictionary<long, SKPaint> CompletedPathBrushObjects = new Dictionary<long, SKPaint>();
        private string FilePath = "";
        private SKPaintStyle PaintBrushStyle = SKPaintStyle.Stroke;
        public int PaintBrushStrokeWidth { get; set; } = 5;

        private SKStrokeCap PaintBrushStrokeCap = SKStrokeCap.Round;
        private SKStrokeJoin PaintBrushStrokeJoin = SKStrokeJoin.Round;
        public CPaintBrushColorOption PaintBrushColor { get; set; }
        private bool IsClearing;
        private List<CPaintBrushColorOption> PaintColorOptionList { get; set; } = new List<CPaintBrushColorOption>();
        private List<int> PaintColorSizesList { get; set; } = new List<int>();
        private bool GenerateNewBitmap;


        public AnnotationPage(string FilePath)
        {
            InitializeComponent();
         
            // Binding to the page itself lets the XAML bind directly to properties such as
            // PaintBrushColor and PaintBrushStrokeWidth.
            BindingContext = this;

            PopulateBrushColorPicker();
            PopulateBrushSizesPicker();

            //Load the image to start annotation with
            this.FilePath = FilePath;
            BitMapToSave = GetNewBitmap();

            // Sizes the grid to the loaded image's pixel dimensions; an unreadable file gives an
            // empty bitmap.
            CanvasGrid.WidthRequest = BitMapToSave.Width;
            CanvasGrid.HeightRequest = BitMapToSave.Height;
        }

        private void OnClearButton_Clicked(object sender, EventArgs args)
        {
            InProgressPaths.Clear();
            CompletedPaths.Clear();
            CompletedPathBrushObjects.Clear();
            canvasView.InvalidateSurface();

            // Reloading from disk discards strokes already drawn into the bitmap, since strokes
            // are rendered into BitMapToSave rather than kept apart from it.
            BitMapToSave = GetNewBitmap();

            canvasView.InvalidateSurface();
        }

        private async void OnSaveButton_Clicked(object sender, EventArgs args)
        {

            // The file at FilePath is overwritten with JPEG data whatever format it had.
            var data = SKImage.FromBitmap(BitMapToSave).Encode(SKEncodedImageFormat.Jpeg, 1000);

            //Replace photo
            if (!await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, data.ToArray()))
            {
                // On failure the page stays open, so the annotated bitmap is not lost.
                await DisplayAlert(CPopup.GenericErrorTitle, "An error occurred while trying to save", CPopup.GenericCancel);
                return;
            }

            //Clear any images that are cached
            await CachedImage.InvalidateCache(ImageSource.FromFile(FilePath), FFImageLoading.Cache.CacheType.All, true);

            await Navigation.PopModalAsync(false);

        }

        //Delete picture the user is looking at
        private async void OnDeleteButton_Clicked(object sender, EventArgs args)
        {
            // Deletes the file and closes the page with no confirmation step.
            DependencyService.Get<IFileUtility>().DeleteFile(FilePath);
            await Navigation.PopModalAsync(false);
        }

        private async void OnBackButton_Clicked(object sender, EventArgs args)
        {
            await Navigation.PopModalAsync(false);
        }

        private void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {

            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    // A second Pressed event for an id already in progress is ignored, keeping the
                    // first path.
                    if (!InProgressPaths.ContainsKey(args.Id))
                    {
                        SKPath path = new SKPath();

                        path.MoveTo(ConvertToPixel(args.Location));
                        InProgressPaths.Add(args.Id, path);
                        UpdateBitmap();

                    }

                    break;

                case TouchActionType.Moved:
                    if (InProgressPaths.ContainsKey(args.Id))
                    {
                        // Moves for an id that never reached Pressed are ignored.
                        InProgressPaths[args.Id].LineTo(ConvertToPixel(args.Location));
                        UpdateBitmap();
                    }
                    break;

                case TouchActionType.Released:
                    if (InProgressPaths.ContainsKey(args.Id))
                    {
                        CompletedPaths.Add(InProgressPaths[args.Id]);
                        // The brush is captured at release time with the current color and width,
                        // so later picker changes do not alter finished strokes.
                        CompletedPathBrushObjects.Add(InProgressPaths[args.Id].Handle.ToInt64(), GetPaintBrush());
                        InProgressPaths.Remove(args.Id);
                        UpdateBitmap();
                    }
                    break;

                case TouchActionType.Cancelled:
                    if (InProgressPaths.ContainsKey(args.Id))
                    {
                        // A cancelled touch is dropped without a brush entry, so it is not redrawn
                        // from CompletedPaths.
                        InProgressPaths.Remove(args.Id);
                        UpdateBitmap();
                    }
                    break;
            }
        }

        private SKPoint ConvertToPixel(Point pt)
        {
            // Maps device-independent touch coordinates to canvas pixels, e.g. CanvasSize width
            // 1080, view width 360 and X 100 give 1080 * 100 / 360 = 300.
            return new SKPoint((float)(canvasView.CanvasSize.Width * pt.X / canvasView.Width),
                              (float)(canvasView.CanvasSize.Height * pt.Y / canvasView.Height));
        }

        private void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKCanvas canvas = args.Surface.Canvas;

            // Covers a paint that runs before any bitmap has been assigned.
            if (BitMapToSave == null)
            {
                BitMapToSave = GetNewBitmap();
            }

            //If the image size doesn't fit the canvas view we need to resize it
            if ((BitMapToSave.Width < info.Width && BitMapToSave.Height < info.Height) ||
                (BitMapToSave.Width > info.Width || BitMapToSave.Height > info.Height))
            {


                int newWidth = BitMapToSave.Width;
                int newHeight = BitMapToSave.Height;

                double aspect = (double)newWidth / newHeight;

                double wRatio = (double)BitMapToSave.Width / info.Width;
                double hRatio = (double)BitMapToSave.Height / info.Height;

                // The dimension with the larger ratio is fitted exactly, keeping the aspect ratio,
                // e.g. bitmap 2000x1000 on canvas 1000x800 gives ratios 2 and 1.25, so width
                // becomes 1000 and height 1000 / 2 = 500.
                if (wRatio>= hRatio)
                {
                    newWidth = info.Width;
                    newHeight = (int)(newWidth / aspect);

                }else
                {
                    newHeight = info.Height;
                    newWidth = (int)(newHeight * aspect);
                    
                }

                SKBitmap ResizedBitmap = new SKBitmap(newWidth, newHeight, false);
                SKBitmap.Resize(ResizedBitmap, BitMapToSave, SKBitmapResizeMethod.Lanczos3);
                
                // The resized bitmap replaces the original, so later strokes and saves use the
                // scaled pixels.
                BitMapToSave = ResizedBitmap;


            }

            canvas.DrawBitmap(BitMapToSave, 0f, 0f);


        }

        private void PopulateBrushColorPicker()
        {
            // Default brush is black; it is a separate instance from the list's Black entry.
            PaintBrushColor = new CPaintBrushColorOption() { Color = SKColors.Black, Name = "Black" };
            PaintColorOptionList.Add(new CPaintBrushColorOption() { Color = SKColors.Black, Name = "Black" });
            PaintColorOptionList.Add(new CPaintBrushColorOption() { Color = SKColors.Blue, Name = "Blue" });
            PaintColorOptionList.Add(new CPaintBrushColorOption() { Color = SKColors.Green, Name = "Green" });
            PaintColorOptionList.Add(new CPaintBrushColorOption() { Color = SKColors.Magenta, Name = "Magenta" });
            PaintColorOptionList.Add(new CPaintBrushColorOption() { Color = SKColors.Red, Name = "Red" });
            PaintColorOptionList.Add(new CPaintBrushColorOption() { Color = SKColors.Yellow, Name = "Yellow" });
            BrushColorPicker.ItemsSource = PaintColorOptionList;
        }


      

        private void PopulateBrushSizesPicker()
        {
            // Available stroke widths; the default PaintBrushStrokeWidth of 5 is among them.
            PaintColorSizesList.Add(1);
            PaintColorSizesList.Add(3);
            PaintColorSizesList.Add(5);
            PaintColorSizesList.Add(10);
            BrushSizePicker.ItemsSource = PaintColorSizesList;
        }

      

        private void UpdateBitmap()
        {
            // Render to bitmap
            using (SKCanvas offscreenCanvas = new SKCanvas(BitMapToSave))
            {
                offscreenCanvas.DrawBitmap(BitMapToSave, 0f, 0f);
                foreach (SKPath path in CompletedPaths)
                {
                    // Completed paths use the brush stored when they were released.
                    offscreenCanvas.DrawPath(path, CompletedPathBrushObjects[path.Handle.ToInt64()]);
                }

                foreach (SKPath path in InProgressPaths.Values)
                {
                    // In-progress paths use a fresh brush built from the current picker settings.
                    offscreenCanvas.DrawPath(path, GetPaintBrush());
                }
            }

            // Invalidate the SKCanvasView
            canvasView.InvalidateSurface();

        }

        private SKPaint GetPaintBrush()
        {
            // A new SKPaint is built on each call from the current color and width, with round
            // caps and joins.
            SKPaint PaintBrush = new SKPaint()
            {
                Style = SKPaintStyle.Stroke,
                Color = PaintBrushColor.Color,
                StrokeWidth = PaintBrushStrokeWidth,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            };


            return PaintBrush;

        }

        private SKBitmap GetNewBitmap()
        {
            SKBitmap NewBitMap = new SKBitmap();

            try
            {
                ByteArrayOfFile = File.ReadAllBytes(FilePath);
                // If decoding returns null, the empty bitmap created above is kept.
                NewBitMap = SKBitmap.Decode(ByteArrayOfFile) ?? NewBitMap;

            }
            catch (Exception)
            {

            }



            return NewBitMap;




        }


        protected override async void OnAppearing()
        {

            // When the flag is false it is set back to true and this appearance skips the reload,
            // so strokes in the current bitmap are kept.
            if (!CDevice.IsOnAppearingAllowedToExecute)
            {//Resume app
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }

            // Otherwise the image is reloaded from disk, replacing any strokes in BitMapToSave.
            BitMapToSave = GetNewBitmap();
            canvasView.InvalidateSurface();

        }


        public void MyEvent(object sender, EventArgs e)
        {
            
        }

    }
}
