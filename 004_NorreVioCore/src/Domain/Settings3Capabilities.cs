/*
 * Pure range checks on settings schema numbers, used to gate what each schema revision may carry.
 */
namespace NorreVio.Core.Domain
{
	public static class Settings3Capabilities
	{
		public static bool Supported(int schema)=>schema is>=1 and<=7;
		public static bool Versioned(int schema)=>schema is>=2 and<=7;
		/// <summary>
		/// Readable only when the document lies between 1 and the composition, e.g. composition 3
		/// reads 1–3 but not 4.
		/// </summary>
		public static bool CanRead(int composition,int document)=>(composition,document) is (1,1) or (2,>=1 and<=2) or (3,>=1 and<=3) or (4,>=1 and<=4) or (5,>=1 and<=5) or (6,>=1 and<=6) or (7,>=1 and<=7);
		/// <summary>
		/// Schema 1 accepts format 6, schema 2 adds 7, schemas 3–7 accept 6 to 8.
		/// </summary>
		public static bool SupportsProfile(int schema,int format)=>(schema,format) is (1,6) or (2,6 or 7) or (3 or 4 or 5 or 6 or 7,6 or 7 or 8);
	}
}
