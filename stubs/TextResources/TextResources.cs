// STAND-IN for the add-on's hidden-string class App.Text.TextResources. The product hides its own
// strings behind these methods; they are not decoded, guessed or written anywhere, so every one
// returns string.Empty. Linked into the add-on by 001_LadderTrader/LadderTrader.csproj.
namespace App.Text
{
	public static class TextResources
	{
		public static string Text1() => string.Empty;
		public static string Text7() => string.Empty;
		public static string Text8() => string.Empty;
		public static string Text9() => string.Empty;
		public static string Text10() => string.Empty;
		public static string Text11() => string.Empty;
		public static string Text12() => string.Empty;
		public static string Text13() => string.Empty;
		public static string Text16() => string.Empty;
		public static string Text17() => string.Empty;
		public static string Text116() => string.Empty;
		public static string Text217() => string.Empty;
		public static string Text219() => string.Empty;
		public static string Text220() => string.Empty;
		public static string Text221() => string.Empty;
		public static string Text222() => string.Empty;
		public static string Text223() => string.Empty;
		public static string Text224() => string.Empty;
		public static string Text227() => string.Empty;
		public static string Text228() => string.Empty;
		public static string Text229() => string.Empty;
		public static string Text230() => string.Empty;
		public static string Text231() => string.Empty;
		public static string Text232() => string.Empty;
		public static string Text233() => string.Empty;
		public static string Text234() => string.Empty;
		public static string Text235() => string.Empty;
		public static string Text236() => string.Empty;
		public static string Text237() => string.Empty;
		public static string Text238() => string.Empty;
		public static string Text239() => string.Empty;
		public static string Text240() => string.Empty;
		public static string Text241() => string.Empty;
		public static string Text242() => string.Empty;
		public static string Text243() => string.Empty;
		public static string Text244() => string.Empty;
		public static string Text331() => string.Empty;
		public static string Text346() => string.Empty;
		public static string Text354() => string.Empty;
		public static string Text355() => string.Empty;
		public static string Text356() => string.Empty;
		public static string Text357() => string.Empty;
		public static string Text358() => string.Empty;
		public static string Text359() => string.Empty;
		public static string Text360() => string.Empty;
		public static string Text361() => string.Empty;
		public static string Text362() => string.Empty;
		public static string Text363() => string.Empty;
		public static string Text364() => string.Empty;
		public static string Text365() => string.Empty;
		public static string Text366() => string.Empty;
		public static string Text367() => string.Empty;
		public static string Text368() => string.Empty;
		public static string Text369() => string.Empty;
		public static string Text370() => string.Empty;
		public static string Text371() => string.Empty;
		public static string Text372() => string.Empty;
		public static string Text373() => string.Empty;
		public static string Text374() => string.Empty;
		public static string Text375() => string.Empty;
		public static string Text376() => string.Empty;
		public static string Text377() => string.Empty;
		public static string Text379() => string.Empty;
		public static string Text380() => string.Empty;
		public static string Text381() => string.Empty;
		public static string Text382() => string.Empty;
		public static string Text383() => string.Empty;
		public static string Text384() => string.Empty;
		public static string Text385() => string.Empty;
		public static string Text386() => string.Empty;
		public static string Text387() => string.Empty;
		public static string Text388() => string.Empty;
		public static string Text389() => string.Empty;
		public static string Text390() => string.Empty;
		public static string Text391() => string.Empty;
		public static string Text392() => string.Empty;
		public static string Text406() => string.Empty;
		public static string Text407() => string.Empty;
		public static string Text413() => string.Empty;
		public static string Text414() => string.Empty;
		public static string Text415() => string.Empty;
		public static string Text419() => string.Empty;
	}
}
