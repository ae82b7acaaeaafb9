/*
 * Holds a user's account, display name and role. AppSession reads Role for admin checks.
 */
namespace ZensaVia
{
    public class UserInfo
    {
        public string Account { get; set; }
        public string DisplayName { get; set; }
        public string Role { get; set; }
    }
}
