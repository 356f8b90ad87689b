/*
 * Reads and writes single key values in one INI file through the Windows profile-string functions,
 * with the file path fixed when the object is built.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CalvoTor
{
	/// <summary>
	/// Class for Handling INI-Files
	/// </summary>
	public class IniFileHandling
	{
		private string _iniFilePath;

		[DllImport("kernel32")]// WritePrivateProfileString
		private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);

		[DllImport("kernel32")]// GetPrivateProfileString
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal,
			int size, string filePath);

		public IniFileHandling(string iniFilePath)
		{
			_iniFilePath = iniFilePath;
		}// constructor

		public void WriteValue(string section, string key, string value)
		{
			WritePrivateProfileString(section, key, value, _iniFilePath);
		}// WriteValue

		public string ReadValue(string section, string key)
		{
			StringBuilder temp = new StringBuilder(255);
			// A missing section or key yields the empty default. The 255-character buffer limits
			// how much of a value comes back, so longer values are cut short.
			GetPrivateProfileString(section, key, "", temp, 255, _iniFilePath);
			return temp.ToString();
		}// ReadValue
	}
}
