using System.Security;

namespace BRIRONO.Conference.Framework.ClientCommLib {
	internal partial class BrironoCFApi {
		/// <summary>
		/// Value is passed to CreateBrironoCF and must match the native enum.
		/// </summary>
		public enum EngineType { Agora = 1 };
	}
}
