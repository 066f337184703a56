/*
 * Enums and the field description that AutoCreateFields returns.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// Member order fixes the ints sent over COM and JSON: Debug is 0 and Error is 1.
    /// </summary>
    public enum DatasourceLogLevel
    {
        Debug,
        Error
    }

    public enum DatasourceFieldType
    {
        String,
        AccountIdentifier,
        PhoneNumber,
        Url
    }

    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }
}
