// Small models the code reads statically.
namespace GARVEDOR.Model
{
    /// <summary>Upload root folder, under the site.</summary>
    public static class Base
    {
        /// <summary>
        /// This is a static field rather than a const, so its value is read at run time and can be
        /// reassigned while the program runs.
        /// </summary>
        public static string Files = "/Files";
    }
    public class CTAX
    {
        /// <summary>Tax-invoice state of a payment.</summary>
        public enum State { ready = 0, issued = 1, canceled = 2 }
    }
}
namespace GARVEDOR.Model.ENUM
{
    /// <summary>
    /// No values are given, so the members number from 0 (Picker12) to 12 (Custom) in declared
    /// order, and reordering them changes the stored values.
    /// </summary>
    public enum Special { Picker12, PickerYear, PickerOpened, PickerAmonth, Use, Exclude, Open, PostGb, Approval, YesNo, NoYes, WriteType, Custom }
}
namespace GARVEDOR.Base.ENUM
{
    /// <summary>
    /// Every value is set explicitly, so these numbers stay the same if members are reordered or
    /// added.
    /// </summary>
    public enum ActLog_logtarget { User_ = 21, EE_User = 22, Teacher_ = 23 }
    public enum ActLog_type { User = 30, EE = 31, EE_Prof = 32, Teacher = 33 }
    public enum ASSIGN_Status { PASS = 1 }
    public enum AuthType { Auth = 1, Admin = 2 }
    public enum StudentState { 강의신청 = 2 }
    public enum Users_Status { PASS = 1, Dormant = 8 }
    public enum Users_UserType { PROF = 90 }
}
