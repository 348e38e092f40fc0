// Stand-in for Crystal Reports (a report renderer, not rebuilt here): the two enums the service uses.
namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        NoFormat, PortableDocFormat, Excel, ExcelRecord, CharacterSeparatedValues,
        HTML32, HTML40, RichText, WordForWindows
    }

    // StringField first, so a formula's default type is not boolean.
    public enum FieldValueType { StringField, BooleanField }
}
