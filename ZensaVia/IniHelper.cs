/*
 * Reads and writes key/value pairs in an INI file through the Win32 profile-string functions in
 * kernel32, so it only works where that library is available. Both methods are static and take the
 * full file path on every call; apart from the fixed read buffer size, they share no state.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZensaVia
{
    class IniHelper
    {
        /// <summary>
        /// 表示读取键值的最大长度
        /// </summary>
        private const int VALUE_MAX_LEN = 1024;


        #region win32 api

        [DllImport("kernel32")]
        private static extern int WritePrivateProfileString(string Section,
        string key, string value, string path);

        [DllImport("kernel32")]
        private static extern long GetPrivateProfileString(string Section,
        string key, string defaultValue,
        StringBuilder returnedvalue, int size, string path);

        #endregion

        

        #region 公用方法
        /// <summary>
        /// 将键值对信息写入到指定的 ini 文件中
        /// </summary>
        /// <param name="Path">带有文件名的全路径名</param>
        /// <param name="Section">待写入的区段名</param>
        /// <param name="key">待写入的键名</param>
        /// <param name="value">待写入的键值对值</param>
        public static bool WriteSetting(string Path, string Section, string key, string value)
        {
            // The API returns zero on failure, so any nonzero result counts as success.
            if (WritePrivateProfileString(Section, key, value, Path) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 从指定的ini文件中读取指定的键名所对应的键值
        /// </summary>
        /// <param name="Path">带有文件名的全路径名</param>
        /// <param name="Section">待读取的区段名</param>
        /// <param name="key">待读取的键名</param>
        /// <param name="defaultValue">读取不到数据时的默认键值</param>
        public static string ReadSetting(string Path, string Section, string key, string defaultValue)
        {
            // The buffer has one slot more than the size passed to the API. Values too long for
            // that size come back cut short.
            StringBuilder temp = new StringBuilder(VALUE_MAX_LEN + 1);
            // The returned character count is ignored. When the section or key is missing, the API
            // copies defaultValue into the buffer, so the result is either the stored text or that
            // default.
            GetPrivateProfileString(Section, key, defaultValue, temp, VALUE_MAX_LEN, Path);
            return temp.ToString();
        }

        #endregion
    }
}
