/*
 * Keeps the signed-in user in static state shared by the whole app. SignIn and SignOut replace it
 * and then raise SessionChanged, so handlers see the new user.
 */
using System;

namespace ZensaVia
{
    public static class AppSession
    {
        public static event Action SessionChanged;

        public static UserInfo CurrentUser { get; private set; }

        public static bool IsLoggedIn => CurrentUser != null;

        /// <summary>
        /// Role must equal "Admin" exactly, so the check is case-sensitive and "admin" fails.
        /// </summary>
        public static bool IsAdmin => IsLoggedIn && string.Equals(CurrentUser.Role, "Admin", StringComparison.Ordinal);

        public static void SignIn(UserInfo userInfo)
        {
            CurrentUser = userInfo;
            SessionChanged?.Invoke();
        }

        public static void SignOut()
        {
            CurrentUser = null;
            SessionChanged?.Invoke();
        }
    }
}
