/*
 * Formats a connected dongle as one line with its hex id, owner and firmware version. The argument
 * checks fail fast when the dongle or either of its information objects is missing.
 */
using System;
using Dalledor.AppUtility;
using Dalledor.Verify;

namespace Recar2.Protection
{
	internal static class ProtectionExtensions
	{
		public static string ToText( this GuardantProtection gp )
		{
			Argument.IsNotNull( gp, "gp" );
			Argument.IsNotNull( gp.ActiveDongle, "ActiveDongle" );
			Argument.IsNotNull( gp.DongleInformation, "DongleInformation" );

			return String.Format( "id: {0:X}, owner: {1}, firmware: {2}", gp.ActiveDongle.Id, gp.DongleInformation.Owner,
				gp.DongleInformation.FirmwareVersion );
		}
	}
}
