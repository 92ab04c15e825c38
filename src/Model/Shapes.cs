// Small models the code builds positionally or reads statically.
namespace GARVEDOR.Model
{
    /// <summary>Upload root folder, under the site.</summary>
    public static class Base
    {
        public static string Files = "/Files";
    }
    public class CTAX
    {
        /// <summary>Tax-invoice state of a payment.</summary>
        public enum State { ready = 0, issued = 1, canceled = 2 }
    }
    public class f<T1>
    {
        public f(T1 a1) { result = a1; }
        public T1 result { get; set; }
    }
    public class y<T1>
    {
        public y(T1 a1) { result = a1; }
        public T1 result { get; set; }
    }
    public class z<T1, T2, T3>
    {
        public z(T1 a1, T2 a2, T3 a3) { success = a1; message = a2; code = a3; }
        public T1 success { get; set; }
        public T2 message { get; set; }
        public T3 code { get; set; }
    }
    public class j<T1, T2, T3, T4>
    {
        public j(T1 a1, T2 a2, T3 a3, T4 a4) { code = a1; ip = a2; mobile = a3; userno = a4; }
        public T1 code { get; set; }
        public T2 ip { get; set; }
        public T3 mobile { get; set; }
        public T4 userno { get; set; }
    }
}
namespace GARVEDOR.Model.ENUM
{
    public enum Special { Picker12, PickerYear, PickerOpened, PickerAmonth, Use, Exclude, Open, PostGb, Approval, YesNo, NoYes, WriteType, Custom }
}
namespace GARVEDOR.Base.ENUM
{
    public enum ActLog_logtarget { User_ = 21, EE_User = 22, Teacher_ = 23 }
    public enum ActLog_type { User = 30, EE = 31, EE_Prof = 32, Teacher = 33 }
    public enum ASSIGN_Status { PASS = 1 }
    public enum AuthType { Auth = 1, Admin = 2 }
    public enum StudentState { 강의신청 = 2 }
    public enum Users_Status { PASS = 1, Dormant = 8 }
    public enum Users_UserType { PROF = 90 }
}
