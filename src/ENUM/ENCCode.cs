/*
 * Declares the enums of this namespace, each with explicit numeric values, so a stored or
 * transmitted number keeps its meaning even if members are reordered.
 */
namespace GARVEDOR.Base.ENUM
{
    /// <summary>
    /// Values are not contiguous: Anonymous is 0, Student 1 and Admin 99.
    /// </summary>
    public enum EMRole
    {
        Admin = 99,
        Student = 1,
        Anonymous = 0,
    }
    public enum EMTest
    {
        Test1 = 0,
    }
    public enum ENCCode
    {
        MENU = 0,
        AUTH = 1,
        User = 2,
        Exam = 3,
        COMMON = 4,
        Board = 5,
        Pay = 6,
        Product = 7,
    }
    public enum FileFolders
    {
        QUESTIONS = 0,
        COMMON = 1
    }
    /// <summary>
    /// Inside this namespace an unqualified FileInfo resolves to this enum rather than
    /// System.IO.FileInfo.
    /// </summary>
    public enum FileInfo
    {
        FileName = 0,
        FileSize = 1,
        FileExtention = 2
    }
    public enum IpHostSkipGb
    {
        PassWord = 0,
        SmsAuth = 1
    }
    public enum JSONCode
    {
        /// <summary>
        /// Failure codes count down from 9999, leaving 9992 to 9994 unused, while OK sits at 1000.
        /// </summary>
        Error = 9999,
        NoAuth = 9998,
        NoLogin = 9997,
        NoData = 9996,
        NoApply = 9995,
        TimeOut = 9991,
        OK = 1000,
    }
    public enum PrivateCode
    {
        /// <summary>
        /// Values are written in hexadecimal and are consecutive from 0x0101.
        /// </summary>
        User = 0x0101,
        UserStop = 0x0102,
        Auth = 0x0103,
        AuthMenu = 0x0104,
        AuthUserType  = 0x0105,
    }
    public enum PrivateViewProcess
    {
        Find = 0,
        Call = 1,
        Save = 2,
        Delete = 3,
        Lift = 4    //해제
    }
    public enum PrivateViewTarget
    {
        List = 0,
        Info = 1
    }
    public enum TopTab
    {
        Product = 0,
        ExamRecord = 1,
        Voca = 2
    }
}
