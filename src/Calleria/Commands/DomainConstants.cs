namespace Calleria.Core.Curves
{
    public static class DomainConstants
    {
        /// <summary>Extension of the parameter workbook kept beside the .3dm file.</summary>
        public const string DefaultWorkbookExtension = ".xlsx";
    }
}
