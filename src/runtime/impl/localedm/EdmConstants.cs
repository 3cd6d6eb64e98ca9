/*
 * Named integer codes for access modes, instance selection and validation options, and the three
 * logical values true, false and unknown.
 */
namespace Melvedex.Express.runtime.impl.localedm {
	public class EdmConstants {
		public const int SdaiAccessMode_sdaiRO = 0;
		public const int SdaiAccessMode_sdaiRW = 1;
		public const int edmiLocalSelectInstancesOptions_SUBTYPES = 32768;
		public const int sdaiTRUE = 2;
		public const int sdaiFALSE = 0;
		public const int sdaiUNKNOWN = 1;
		public const /*long*/ long edmiValidateOptions_FULL_VALIDATION = 134217728L;
	}
}
