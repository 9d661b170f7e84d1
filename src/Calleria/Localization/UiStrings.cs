namespace Calleria.Localization
{
    /// <summary>Texts of the resize-to-target command (ScaleWingCommand).</summary>
    public static class UiStrings
    {
        public const string ScaleErrorTitle = "Resize wing";
        public const string ExcelNotInitialized = "The Excel workbook is not initialized. Initialize Excel first.";
        public const string NoWingData = "No computed wing. Compute the wing first.";
        public const string PrimaryCurveUnavailable = "The leading edge curve is not assigned.";
        public const string ScaleMissingData = "The wing's span or height is missing or zero.";
        public const string CommandResetBounding = "Resize wing";
    }
}
