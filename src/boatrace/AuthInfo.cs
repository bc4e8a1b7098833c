/*
 * Holds one account's login values: KanyusyaNo can be set only by the constructor, the other three
 * stay writable, and BetPassword defaults to null.
 */
namespace boatrace
{
    public class AuthInfo
    {
        public string KanyusyaNo { get; private set; }
        public string AnsyoNo { get; set; }
        public string PassWord { get; set; }
        public string BetPassword { get; set; }

        public AuthInfo(string kanyusyaNo, string ansyoNo, string passWord, string betPassword = null)
        {
            KanyusyaNo = kanyusyaNo;
            AnsyoNo = ansyoNo;
            PassWord = passWord;
            BetPassword = betPassword;
        }
    }
}
