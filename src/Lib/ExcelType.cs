/*
 * Lists two spreadsheet formats, with xlsx as 0 and xls as 1.
 */
namespace GARVEDOR.Base.Lib
{
    public enum ExcelType
    {
        xlsx = 0,
        xls = 1
    }
}
