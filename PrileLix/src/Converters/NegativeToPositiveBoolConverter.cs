namespace PrileLix.Converters
{
    /// <summary>
    /// Turns a FALSE value into TRUE and a TRUE value into FALSE
    /// </summary>
    public class NegativeToPositiveBoolConverter : BoolInvertedConverter
    {
    }
}
