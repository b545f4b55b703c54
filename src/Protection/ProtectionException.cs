/*
 * Builds protection errors from an error code by formatting the code's localized text twice: once
 * with an invariant locale for the base exception Message, and once with the current locale for
 * DisplayMessage. The static constructor loads this assembly's locales before any instance reads
 * InvariantLocale. The exception-wrapping constructor skips formatting, so its text is used
 * without arguments.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Dalledor.Localization;

namespace Recar2.Protection
{
	public class ProtectionException : Exception, IDisplayedException
	{
		private static readonly ILocale InvariantLocale;
		public ProtectionErrorCode ErrorCode { get; }
		public string DisplayMessage { get; }
		public bool IsSilent { get; set; }

		static ProtectionException()
		{
			Locales.LoadFromAssembly( typeof( ProtectionException ).Assembly );
			// Falls back to the first known locale when none uses the invariant culture; it stays
			// null if no locale was loaded.
			InvariantLocale = Locales.Known.FirstOrDefault( locale => locale.Culture.Equals( CultureInfo.InvariantCulture ) ) ?? Locales.Known.FirstOrDefault();
		}

		public ProtectionException( ProtectionErrorCode errorCode, params object[] args )
			: base( String.Format( errorCode.GetLocalizeString( InvariantLocale ), args ) )
		{
			ErrorCode = errorCode;
			DisplayMessage = String.Format( ErrorCode.GetLocalizeString( Locale.Current ), args );
		}

		public ProtectionException( ProtectionErrorCode errorCode, Exception innerException )
			: base( errorCode.GetLocalizeString( InvariantLocale ), innerException )
		{
			ErrorCode = errorCode;
			DisplayMessage = ErrorCode.GetLocalizeString( Locale.Current );
		}
	}
}
