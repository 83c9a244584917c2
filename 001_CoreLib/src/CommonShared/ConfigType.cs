using System.Resources;

namespace CoreLib {
	/// <summary>
	/// this class is a hook for diagnostic logging; messages are currently discarded
	/// </summary>
	public static class ConfigType {
		public static bool propStoreLength = false;
        static ConfigType()
        {

        }

		/// <summary>
		/// this method accepts a message with a set of arguments; nothing is written.
		/// </summary>
		public static void JoinDisk(string message, params object[] args) {
		}
	} // class
} // ns
