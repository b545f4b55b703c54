/*
 * Checks for a Guardant dongle at startup and turns what it finds into LicenseConstraints, which
 * the rest of the program queries for channel counts, dates, signatures and the decoder.
 * Initialize takes a named mutex and then calls CheckGuardant. CheckGuardant calls InitGuardant,
 * which tries the product dongle, then the developer dongle, then the trial soft dongle, and
 * records the kind it found in _guradantType. ProcessGuardant then fills the channel limits and
 * subscribes to plug events. When nothing is found and a trial controller exists, the trial is
 * activated and the search runs again; any failure releases the mutex and the dongle before the
 * exception propagates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Dalledor.AppUtility;
using Dalledor.AppUtility.Guardant;
using Dalledor.Diagnostics;
using Dalledor.Diagnostics.Logs;
using Dalledor.Framework;
using Dalledor.Localization;
using Dalledor.Verify;
using Recar2.Models;
using Verify = Dalledor.Verify;

namespace Recar2.Protection
{
	/// <summary>
	/// Implementation of IProtectionService.
	/// </summary>
	/// <remarks>
	/// In charge of checking Guardant dongle presence and reading image-process licence constraints.
	/// Public key for reading licence files is stored in the following places (in descending priority; applies to all versions of Guardant):
	/// <para>firmware version &gt; 1.0.0.0: dongle itself, utilizing the read-only memory protected from direct access (via MP_GetProtectedString());</para>
	/// <para>firmware version &lt;= 1.0.0.0: dongle itself: utilizing the read-only memory protected from direct access (via MP_ReadMemory());</para>
	/// <para>trial version: dongle itself: utilizing the writable memory protected from direct access (via MP_GetProtectedString());</para>
	/// </remarks>
	[SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This class is big initializer, almost any class used in algorithm is referenced here." )]
	[SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "There are a lot of condition branches. But each of them is meaningful and therefore cannot be extracted to separate method." )]
	internal sealed class ProtectionService : IDisposable, IProtectionService
	{
		#region Static

		/// <summary>
		/// Trial is reactivation expired.
		/// </summary>
		private const uint GrdSP_TrialReactivationExpired = 134;
		private static readonly ILog Log;
		/// <summary>
		/// Dongles with firmware at or below this version read the public key from plain dongle
		/// memory and can get per-owner channel overrides in ProcessGuardant.
		/// </summary>
		private static readonly Version LegacyDongleFirmwareVersion = new Version( 1, 0, 0, 0 );
		private const string LicenseFileMask = "recar*.lic";
		/// <summary>
		/// Product number of COS (Container of software protection).
		/// </summary>
		private const int ProgramNumber = 2; // recar2 product number
		/// <summary>
		/// Guardant protection software developer might use this product number for debugging and checking purpose.
		/// </summary>
		private const int DevNumber = 255;
		/// <summary>
		/// CreateInstanceMutex opens this name; a second process opening the same name sees
		/// createdNew false and fails.
		/// </summary>
		private const string MutexName = "RECAR2_2F13B318-3562-4BCF-A357-F85A36170F70";
		/// <summary>
		/// ValidAllowDate rejects a build whose commit date is more than this many months after the
		/// licence begin date, so a licence beginning in January accepts builds committed up to
		/// February of the following year.
		/// </summary>
		private const int AllowUpdatedPeriodInMonth = 13;
		#endregion

		#region Guardant

		/// <summary>
		/// Kind of dongle found by the last search; it decides which licence source is read and
		/// which limits apply.
		/// </summary>
		private enum GuardantType
		{
			/// <summary>
			/// Reset value before each search; InitGuardant releases a dongle still marked Unknown
			/// and treats it as not found.
			/// </summary>
			Unknown,
			/// <summary>
			/// Fully supported dongle developer can detect recar2 working by this dongle. Does not require licence file.
			/// </summary>
			Devel,
			/// <summary>
			/// Detected dongle with firmware version less or equal than 1.0.0.0.
			/// </summary>
			Old,
			/// <summary>
			/// Fully supported licenced dongle. Connect with the licence obtained from the file. Dynamically enable/disable functioning of Recar depends on Dongle plug/plug events.
			/// </summary>
			License,
			/// <summary>
			/// Fast trial version with puzzle for get right licence file.
			/// </summary>
			Trial
		}

		/// <summary>
		/// Dongle kept after a successful check; TrialTimeLimit reads it, and Dispose or a failed
		/// Initialize releases it.
		/// </summary>
		private GuardantProtection _gp;
		/// <summary>
		/// Set by whichever TryFound method succeeds and read later by ProcessGuardant and
		/// VerifySignature, so it must stay as the last search left it.
		/// </summary>
		private ProtectionService.GuardantType _guradantType;

		/// <summary>
		/// Runs the dongle search. When nothing is detected but a trial controller exists, it asks
		/// the controller for activation, activates the trial and searches again. An error left
		/// after both attempts beeps, disposes the whole service and is thrown.
		/// </summary>
		private void CheckGuardant( ProgramKind programKind, bool allowRemoteKeys )
		{
			ProtectionException protectionException;
			/// <description> search programs license dongle</description>
			GuardantProtection guardantProtection = InitGuardant( programKind, allowRemoteKeys, out protectionException );
			if( guardantProtection != null )
			{
				ProcessGuardant( guardantProtection );
				protectionException = null;
				_gp = guardantProtection;
			}
			else if( _trialController != null && protectionException.ErrorCode == ProtectionErrorCode.GuardantNotDetected )
			{
				// Reached only when nothing was found and the error is GuardantNotDetected;
				// licence and trial errors are thrown without offering activation.
				string product;
				string proxyName = null;
				string proxyPassword = null;

				/// <description> search trial license dongle </description>
				if( _trialController.Activation( out product, ref proxyName, ref proxyPassword ) )
				{
					// An empty product code skips activation, so the original GuardantNotDetected
					// error is thrown.
					if( !String.IsNullOrWhiteSpace( product ) )
					{
						ActivateTrial( product, _trialController.Grdvd, proxyName, proxyPassword );
						Log.Info( "Activated trial version." );
						// Second search after activation, meant to find the newly activated trial
						// soft dongle; its error, if any, replaces the first one.
						guardantProtection = InitGuardant( programKind, allowRemoteKeys, out protectionException );
						if( guardantProtection != null )
						{
							ProcessGuardant( guardantProtection );
							protectionException = null;
							_gp = guardantProtection;
						}
					}
				}
				else
				{
					// A false activation result keeps the GuardantNotDetected error but flags it
					// silent.
					protectionException.IsSilent = true;
				}
			}

			// Dispose releases the mutex and any dongle before the throw, so this instance cannot
			// be used after a failed check.
			if( protectionException != null )
			{
				Console.Beep( 300, 1000 );
				Dispose();
				throw protectionException;
			}
		}

		/// <summary>
		/// Writes the controller's stream to a temporary file because the activation call takes a
		/// file path, and deletes that file even when activation fails. Only the
		/// reactivation-expired Guardant code is mapped to ActivationExpired; other Guardant errors
		/// propagate unchanged.
		/// </summary>
		private static void ActivateTrial( string serialNumber, Stream grdvdStream, string proxyName = null, string proxyPassword = null )
		{
			var file = Path.GetTempFileName();
			try
			{
				// Append on the zero-byte file created by GetTempFileName writes from its start.
				using( var fileStream = new FileStream( file, FileMode.Append ) )
				{
					// Copies from the stream's current position, so a stream that has already been
					// read to its end yields an empty file.
					grdvdStream.CopyTo( fileStream );
				}
				GuardantSp.Activate( file, serialNumber, proxyName, proxyPassword );
			}
			catch( GuardantException exception ) when( exception.ErrorCode == GrdSP_TrialReactivationExpired )
			{
				throw new ProtectionException( ProtectionErrorCode.ActivationExpired );
			}
			finally
			{
				File.Delete( file );
			}
		}

		/// <summary>
		/// Searches the Guardant protection dongle.
		/// </summary>
		/// <remarks>
		/// For correct recxition version Guardant firmware dongle you must provide programNumber and programVersion arguments.
		/// </remarks>
		/// <param name="programNumber">Product number of COS (Container of software protection).</param>
		/// <param name="programVersion">Version of COS. Relate to firmware dongle version.</param>
		/// <param name="allowRemoteKeys">Is need search remote keys?</param>
		/// <returns>Guardant protection</returns>
		private static GuardantProtection TryGetGuardantProtection( byte programNumber, byte programVersion, bool allowRemoteKeys )
		{
			// NetLevel dongles are searched only when allowRemoteKeys is set. A search with no
			// active dongle disposes the protection object and returns null, so callers only see
			// connected dongles.
			var protection = new GuardantProtection( new DongleSearchFilter
			{
				ProgramNumber = programNumber,
				Scope = allowRemoteKeys ?
					GuardantSearchScope.NotSessionLevel | GuardantSearchScope.LocalLevel | GuardantSearchScope.NetLevel :
					GuardantSearchScope.NotSessionLevel | GuardantSearchScope.LocalLevel,
				ProgramVersion = programVersion
			} );
			if( protection.ActiveDongle == null )
			{
				protection.Dispose();
				return null;
			}
			return protection;
		}

		private static void LoginGuardant( GuardantProtection protection, ProgramKind programKind )
		{
			// When RealNetResource is not positive or the kind is Undefined, login uses
			// uint.MaxValue; otherwise the numeric program kind is passed.
			if( protection.ActiveDongle.RealNetResource <= 0 || programKind == ProgramKind.Undefined )
			{
				protection.Login( uint.MaxValue );
			}
			else
			{
				protection.Login( ( uint ) programKind );
			}
		}

		/// <summary>
		/// Searches the product, developer and trial dongles, in that order, inside one
		/// GuardantContext. For a licence dongle it then loads constraints from the matching
		/// licence file, and for a trial dongle from the controller's licence text; both are
		/// verified with the dongle's public key. It returns the dongle only when it is a developer
		/// dongle, the kind is Undefined or the licence kind matches. Otherwise it disposes the
		/// dongle, returns null and reports the reason through protectionException.
		/// </summary>
		private GuardantProtection InitGuardant( ProgramKind programKind,
			bool allowRemoteKeys,
			out ProtectionException protectionException )
		{
			// Resets the state left by any earlier search, so the retry after trial activation
			// starts clean. This requires LicenseConstraints to exist, which Initialize ensures.
			LicenseConstraints.AppKind = ProgramKind.Undefined;
			_guradantType = GuardantType.Unknown;
			protectionException = new ProtectionException( ProtectionErrorCode.GuardantNotDetected );

			GuardantProtection gp;
			using( new GuardantContext( allowRemoteKeys ? GuardantSearchScope.NotSessionLevel | GuardantSearchScope.LocalLevel | GuardantSearchScope.NetLevel : GuardantSearchScope.NotSessionLevel | GuardantSearchScope.LocalLevel ) )
			{
				gp = TryFoundProgramGuardant( programKind, allowRemoteKeys );
				if( gp == null )
				{
					// Each later search runs only if the earlier ones returned null.
					gp = TryFoundDevelGuardant( programKind, allowRemoteKeys );
				}
				if( gp == null )
				{
					gp = TryFoundTrialGuardant( programKind, allowRemoteKeys, ref protectionException );
				}
			}

			if( gp == null )
			{
				return null;
			}
			if( _guradantType == GuardantType.Unknown )
			{
				gp.Dispose();
				return null;
			}

			try
			{
				if( _guradantType == GuardantType.License )
				{
					string location = _licenseFileLocation;

					/// <description>search license file</description>
					string filePath = TryGetLicenseFilename( location, gp.ActiveDongle.Id.ToString( "X" ) );

					if( filePath == null )
					{
						protectionException = new ProtectionException( ProtectionErrorCode.LicenseFileNotFound, gp.ActiveDongle.Id, _licenseFileLocation );
						Log.Error( $"License file was not found in {_licenseFileLocation}. File name is expected to be like '{LicenseFileMask}'." );
						gp.Dispose();
						return null;
					}

					Log.Info( $"License file found: '{filePath}'." );
					string publicKey = GetPublicKeyFromGuardant( gp );
					string error;
					// Replaces the whole constraints object, so the AppKind set during the search
					// is overwritten by the licence's own kind.
					LicenseConstraints = LicenseHelper.GetLicenseConstraintsFromFile( filePath, publicKey, out error );
				}

				if( _guradantType == GuardantType.Trial && _trialController != null )
				{
					/// <description>search trial license dongle</description>

					string publicKey = GetPublicKeyFromGuardant( gp );
					// A trial dongle without a public key cannot verify the trial licence; the
					// resulting TrialBroken error reaches the catch below unchanged.
					if( String.IsNullOrWhiteSpace( publicKey ) )
					{
						throw new ProtectionException( ProtectionErrorCode.TrialBroken );
					}

					string error;
					LicenseConstraints = LicenseHelper.GetLicenseConstraints( _trialController.License, publicKey, out error );
				}

				// Cleared so that the early returns below report success; only the kind-mismatch
				// path sets a new error.
				protectionException = null;

				if( _guradantType == GuardantType.Devel )
				{
					/// <description>search develop dongle</description>
					return gp;
				}
				if( programKind == ProgramKind.Undefined )
				{
					/// <description>!!! for testing only</description>
					return gp;
				}
				// For licence and trial dongles this is the kind from the licence; for Old dongles
				// it is the kind cast from the dongle bit mask during the search.
				if( LicenseConstraints.AppKind == programKind )
				{
					return gp;
				}
				protectionException = new ProtectionException( ProtectionErrorCode.LicenseNotValided, gp.ActiveDongle.Id, _licenseFileLocation );
			}
			catch( ProtectionException exception )
			{
				// A ProtectionException keeps its own code; other non-critical errors, such as a
				// missing licence directory or a parse failure, become LicenseNotValided.
				Log.Error( "License file is not valid or trial is broken.", exception );
				protectionException = exception;
			}
			catch( Exception exception ) when( !exception.IsCritical() )
			{
				Log.Error( "License file is not valid.", exception );
				protectionException = new ProtectionException( ProtectionErrorCode.LicenseNotValided, gp.ActiveDongle.Id, _licenseFileLocation );
			}
			// Every failure path through the try reaches here and releases the dongle.
			gp.Dispose();
			return null;
		}

		/// <summary>
		/// Searches the release dongle(for purchase dongle) Guardant.
		/// </summary>
		/// <returns>Guardant protection</returns>
		private GuardantProtection TryFoundProgramGuardant( ProgramKind programKind, bool allowRemoteKeys )
		{
			GuardantProtection protection = null;
			try
			{
				protection = TryGetGuardantProtection( ProgramNumber, 0, allowRemoteKeys );
				if( protection != null )
				{
					LoginGuardant( protection, programKind );
					string publicKey = GetPublicKeyFromGuardant( protection );
					// A missing public key marks the dongle Old, and its program kind comes from
					// the dongle bit mask; otherwise it is a License dongle whose kind comes later
					// from the licence file.
					_guradantType = publicKey == null ? GuardantType.Old : GuardantType.License;
					if( _guradantType == GuardantType.Old )
					{
						LicenseConstraints.AppKind = ( ProgramKind ) ( short ) protection.ActiveDongle.BitMask;
						Log.Warn( $"Guardant old detected: {protection.ToText()}, kind : {LicenseConstraints.AppKind}. Not supported lisence." );
					}
					else
					{
						Log.Info( $"Guardant detected: {protection.ToText()}." );
					}
				}
			}
			catch( Exception exception ) when( !exception.IsCritical() )
			{
				// Login or key-read failures discard the dongle, so the developer search runs
				// next.
				Log.Error( "Guardant login fail.", exception );
				protection?.Dispose();
				protection = null;
			}
			return protection;
		}

		/// <summary>
		/// Searches the trial soft dongle Guardant.
		/// </summary>
		/// <returns>Guardant protection</returns>
		private GuardantProtection TryFoundTrialGuardant( ProgramKind programKind,
			bool allowRemoteKeys,
			ref ProtectionException protectionException )
		{
			// Without a trial controller the trial search is skipped, and the default
			// GuardantNotDetected error stays.
			if( _trialController == null )
			{
				return null;
			}

			GuardantProtection protection = null;
			try
			{
				// The trial dongle is found by the controller's product number and version instead
				// of the fixed product number.
				protection = TryGetGuardantProtection( _trialController.ProductNumber, _trialController.ProductVersion, allowRemoteKeys );
				if( protection != null )
				{
					LoginGuardant( protection, programKind );
					_guradantType = GuardantType.Trial;
					LicenseConstraints.AppKind = ( ProgramKind ) ( short ) protection.ActiveDongle.BitMask;
					DongleInformation userInfo = protection.ActiveDongle;
					// The trial is rejected when the protected algorithm keeps failing or the
					// remaining time is zero; otherwise the controller is told how much time
					// remains.
					bool isSecure = IsValidateAlgorithmTrialPeriod( protection );
					TimeSpan trialPeriod = protection.GetTimeLimit();

					if( !isSecure || trialPeriod == TimeSpan.Zero )
					{
						protectionException = new ProtectionException( ProtectionErrorCode.TrialExpired );
						protection.Dispose();
						protection = null;
					}
					else
					{
						protectionException = null;
						Log.Info(
							$"Detected soft dongle for trial version. Expired period: {trialPeriod}. Activation date: {GuardantSp.GetFirstActivationDate( userInfo.Id )}. Id: {protection.ActiveDongle.Id:X}."
						);
						_trialController.Expired( trialPeriod );
					}
				}
				else
				{
					protectionException = new ProtectionException( ProtectionErrorCode.GuardantNotDetected );
				}
			}
			catch( Exception exception ) when( !exception.IsCritical() )
			{
				Log.Error( "Trial soft Guardant error.", exception );
				protection?.Dispose();
				protection = null;
				protectionException = new ProtectionException( ProtectionErrorCode.GuardantNotDetected );
			}
			return protection;
		}

		/// <summary>
		/// Searches the developers older protection dongle.
		/// </summary>
		/// <returns>Guardant protection</returns>
		private GuardantProtection TryFoundDevelGuardant( ProgramKind programKind, bool allowRemoteKeys )
		{
			GuardantProtection protection = null;
			try
			{
				protection = TryGetGuardantProtection( DevNumber, 0, allowRemoteKeys );
				if( protection != null )
				{
					LoginGuardant( protection, programKind );
					// Developer dongles need no licence file; InitGuardant returns them whatever
					// the program kind.
					_guradantType = GuardantType.Devel;
					LicenseConstraints.AppKind = ( ProgramKind ) ( short ) protection.ActiveDongle.BitMask;
					Log.Warn( $"Detected dongle of developer ({protection.ToText()}, kind: {LicenseConstraints.AppKind})." );
				}
			}
			catch( Exception exception ) when( !exception.IsCritical() )
			{
				// Non-critical failures here are dropped without logging, and the trial search
				// runs next.
				protection?.Dispose();
				protection = null;
			}
			return protection;
		}

		private static bool IsValidateAlgorithmTrialPeriod( GuardantProtection gp )
		{
			// Decrypts one 16-byte block up to five times and sleeps a second after each Guardant
			// failure, so an algorithm that keeps failing delays startup by about five seconds
			// before returning false. Only GuardantException is retried; other errors escape to
			// the caller's catch.
			const int retryCount = 5;
			var retry = retryCount;
			while( retry > 0 )
			{
				try
				{
					/// <description>
					/// First required call Decrypt for allow DateTimeProtection algorithm.
					/// Secondary required return zero TimeLimit for check date of the next algorithm.
					/// </description>
					gp.Decrypt( new byte[16] );
					return true;
				}
				catch( GuardantException exception )
				{
					retry--;
					Log.Warn( $"Guardant algorithm is broken. Retries remaining: {retry}.", exception );
					Thread.Sleep( 1000 );
				}
			}
			Log.Error( "Guardant algorithm is broken." );
			return false;
		}

		private static string GetDefaultLicenseFileLocation()
		{
			return DirectoryNameGenerator.FromAssemblyLocation( typeof( ProtectionService ).Assembly );
		}

		/// <summary>
		/// Returns the first recar*.lic file whose full path contains the serial, ignoring case,
		/// then the first matching file, then null when there is none. For example, serial 1A2B
		/// matches recar_1a2b.lic. A missing directory throws, which InitGuardant reports as
		/// LicenseNotValided.
		/// </summary>
		private static string TryGetLicenseFilename( string location, string serial )
		{
			var files = Directory.GetFiles( location, LicenseFileMask );
			return files.Any() ? files.FirstOrDefault( s => s.LastIndexOf( serial, StringComparison.OrdinalIgnoreCase ) >= 0 ) ?? files.First() : null;
		}
		#endregion

		#region Mutex

		private Mutex _mutexOnceInstance;

		/// <summary>
		/// Takes ownership of the named mutex as it is created. If another process already created
		/// it, the handle is released and AnotherInstanceIsRunning is thrown.
		/// </summary>
		private static Mutex CreateInstanceMutex()
		{
			bool createdNew;
			var result = new Mutex( true, MutexName, out createdNew, GetAllowEveryoneMutexSecurity() );
			if( createdNew )
			{
				return result;
			}

			result.Dispose();
			throw new ProtectionException( ProtectionErrorCode.AnotherInstanceIsRunning );
		}

		/// <summary>
		/// Grants full control to the world SID so processes running under other accounts can open
		/// the same mutex and see the running instance.
		/// </summary>
		private static MutexSecurity GetAllowEveryoneMutexSecurity()
		{
			var mutexSecurity = new MutexSecurity();
			var rule = new MutexAccessRule( new SecurityIdentifier( WellKnownSidType.WorldSid, null ), MutexRights.FullControl, AccessControlType.Allow );
			mutexSecurity.AddAccessRule( rule );
			return mutexSecurity;
		}
		#endregion

		#region Constructor, Props

		/// <summary>
		/// Owner string from the dongle, set by ProcessGuardant; GetOwner returns empty until then.
		/// </summary>
		private string _owner;
		private readonly ITrialController _trialController;
		/// <summary>
		/// Kind of this program.
		/// </summary>
		private readonly ProgramKind _programKind;
		/// <summary>
		/// Allow search Guardant dongle directly connected to USB port?
		/// </summary>
		private readonly bool _allowRemoteDongles;
		/// <summary>
		/// Created around the kept dongle in ProcessGuardant; GetDecoder hands out this same
		/// instance.
		/// </summary>
		private IDecoder _decoder;
		private DongleCheckerThread _dongleCheckerThread;
		/// <summary>
		/// Directory searched for licence files; a null parameter falls back to what
		/// GetDefaultLicenseFileLocation derives from this assembly.
		/// </summary>
		private readonly string _licenseFileLocation;

		/// <summary>
		/// Occurs when user pull out dongle from computer.
		/// </summary>
		public event EventHandler DonglePulled;

		/// <summary>
		/// Occurs when user insert dongle into computer.
		/// </summary>
		public event EventHandler DongleInserted;

		/// <summary>
		/// Gets minimum process duration of a single image.
		/// </summary>
		/// <returns>Minimum process duration</returns>
		public int ImageProcessMinDuration => LicenseConstraints.ImageProcessMinDuration;

		/// <summary>
		/// Gets time interval when image processing is allowed.
		/// </summary>
		/// <returns>Processing interval</returns>
		public TimeSpan TimeInterval => LicenseConstraints.TimeInterval;

		/// <summary>
		/// Limits count of the process image.
		/// </summary>
		public int ImageCountLimit => LicenseConstraints.ImageCountLimit;

		/// <summary>
		/// Gets time remaining before using is disallowed.
		/// </summary>
		/// <returns>Trial time limit</returns>
		public TimeSpan TrialTimeLimit { get { Verify.State.IsFalse( _gp == null, "Guardant is not initialized." ); return _gp.GetTimeLimit(); } }

		/// <summary>
		/// Gets the time remaining to take all licence beginings
		/// </summary>
		public TimeSpan LicenseLeftTime
		{
			get
			{
				// An end date of MinValue means no end and is reported as TimeSpan.MaxValue; a
				// past end date is clamped to zero instead of going negative.
				var endTime = LicenseConstraints.EndAllowedDate;
				if( endTime == DateTime.MinValue )
				{
					return TimeSpan.MaxValue;
				}
				var resultTime = endTime - DateTime.Now;
				return resultTime < TimeSpan.Zero ? TimeSpan.Zero : resultTime;
			}
		}

		/// <summary>
		/// Gets the first begin date. Last recieved the new version Recar.
		/// </summary>
		public DateTime SupportTechLimitDate
		{
			get
			{
				// A begin date of MinValue means unset and is returned unchanged; otherwise
				// support ends one year after the begin date.
				DateTime dateTime = LicenseConstraints.BeginAllowedDate;
				if( dateTime == DateTime.MinValue )
				{
					return DateTime.MinValue;
				}
				return dateTime.AddYears( 1 );
			}
		}

		/// <summary>
		/// Limits max count of the client for client-broker.
		/// </summary>
		public int ClientLimit => LicenseConstraints.ClientLimit;

		public bool IsDemoVersion => LicenseConstraints.IsDemoVersion;
		/// <summary>
		/// Null means no frame-rate limit; the stored value only counts when the licence enables
		/// it.
		/// </summary>
		public double? FpsLimit => !LicenseConstraints.IsFpsLimitEnabled ? ( double? ) null : LicenseConstraints.FpsLimit;

		/// <summary>
		/// Null before Initialize and after a failed one; a licence or trial check replaces the
		/// whole object.
		/// </summary>
		internal LicenseConstraints LicenseConstraints { get; private set; }
		public bool IsInitialized { get; private set; }

		public bool IsDisposed { get; private set; }

		#endregion

		static ProtectionService()
		{
			Log = LogManager.GetCurrentClassLog();
			Locales.LoadFromAssembly( typeof( ProtectionService ).Assembly );
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ProtectionService"/> class.
		/// </summary>
		/// <param name="parameters">Parameters, which should be used for Protection Service initialization.</param>
		public ProtectionService( ProtectionServiceParameters parameters )
		{
			Argument.IsNotNull( parameters, nameof( parameters ) );

			_programKind = parameters.ProgramKind;
			_trialController = parameters.TrialController;
			_allowRemoteDongles = parameters.AllowRemoteDongles;
			_licenseFileLocation = parameters.LicenseFileLocation ?? GetDefaultLicenseFileLocation();
			// Without DelayInitialization, Initialize runs here and its exceptions escape the
			// constructor.
			if( !parameters.DelayInitialization )
			{
				Initialize();
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ProtectionService"/> class.
		/// </summary>
		[Obsolete( "Use ProtectionService(ProtectionServiceParameters)" )]
		public ProtectionService( ProgramKind programKind, bool allowRemoteKeys = false, ITrialController trialController = null )
			: this( new ProtectionServiceParameters()
			{
				ProgramKind = programKind,
				AllowRemoteDongles = allowRemoteKeys,
				TrialController = trialController
			} )
		{
		}

		/// <summary>
		/// Wait release all instances Guardant. Wait 2 second if thread not complete, thread is aborted.
		/// </summary>
		/// <param name="gp">Guardant protection</param>
		private void DeinitGuardant( GuardantProtection gp )
		{
			if( gp == null )
			{
				return;
			}
			// Logout and dispose run on a background thread, so a hung call blocks the caller for
			// at most two seconds; after that the thread is aborted, and any failure to abort is
			// ignored.
			var thread = new Thread( arg =>
				{
					var protection = ( GuardantProtection ) arg;
					try
					{
						protection.Logout();
						protection.Dispose();
					}
					catch( Exception exception ) when( !exception.IsCritical() )
					{
						Log.Error( "Guardant deinit failed.", exception );
					}
				} ) { Name = "Guardant Deinit Thread", IsBackground = true };

			thread.Start( gp );
			if( !thread.Join( 2000 ) )
			{
				try
				{
					thread.Abort();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Only the first call does any work. It detaches and stops the checker thread if there is
		/// one, releases the dongle and then the mutex.
		/// </summary>
		public void Dispose()
		{
			if( IsDisposed )
			{
				return;
			}

			IsDisposed = true;

			if( _dongleCheckerThread != null )
			{
				_dongleCheckerThread.DongleInserted -= OnDongleInserted;
				_dongleCheckerThread.DongleRemoved -= OnDongleRemoved;
				_dongleCheckerThread.Dispose();
				_dongleCheckerThread = null;
			}

			DeinitGuardant( _gp );
			_mutexOnceInstance?.Dispose();
		}

		/// <summary>
		/// Can run once per instance and never after Dispose. The mutex is taken before the dongle
		/// check, so a second instance fails before touching the dongle. On any failure the mutex
		/// and dongle are released, LicenseConstraints is reset to null, and IsInitialized stays
		/// false.
		/// </summary>
		public void Initialize()
		{
			Verify.State.IsNotDisposed( this, IsDisposed );
			Verify.State.IsFalse( IsInitialized, $"{nameof( ProtectionService )} is already initialized." );

			try
			{
				_mutexOnceInstance = CreateInstanceMutex();
				LicenseConstraints = new LicenseConstraints();
				CheckGuardant( _programKind, _allowRemoteDongles );
				// A Client program gets zero video and image processing channels, whatever the
				// licence says.
				if( _programKind == ProgramKind.Client )
				{
					LicenseConstraints.VideoProcessChannelMaxCount = 0;
					LicenseConstraints.ImageProcessChannelMaxCount = 0;
				}
			}
			catch
			{
				if( _mutexOnceInstance != null )
				{
					_mutexOnceInstance.Dispose();
					_mutexOnceInstance = null;
				}
				if( _gp != null )
				{
					DeinitGuardant( _gp );
					_gp = null;
				}

				LicenseConstraints = null;

				throw;
			}
			IsInitialized = true;
		}

		public string GetOwner()
		{
			Verify.State.IsNotDisposed( this, IsDisposed );

			return _owner ?? String.Empty;
		}

		/// <summary>
		/// For dongles other than License and Trial, the limits come from the dongle. A
		/// ProgramVersion up to 16 is the video processing channel count; above 16, the excess
		/// becomes image channels for SDK or developer dongles, so 20 gives 4. A trailing '=number'
		/// in the owner sets the video view count, so owner 'X=3' gives 3.
		/// </summary>
		private void ProcessGuardant( GuardantProtection gp )
		{
			Verify.State.IsFalse( gp == null, "Guardant is not initialized." );

			_owner = gp.DongleInformation.Owner;
			try
			{
				if( _guradantType != GuardantType.License && _guradantType != GuardantType.Trial )
				{
					int count = Convert.ToInt32( gp.ActiveDongle.ProgramVersion );
					if( count <= 16 )
					{
						LicenseConstraints.VideoProcessChannelMaxCount = count;
					}
					else
					{
						if( LicenseConstraints.AppKind == ProgramKind.SDK || _guradantType == GuardantType.Devel )
						{
							LicenseConstraints.ImageProcessChannelMaxCount = count - 16;
						}
					}

					try
					{
						// search for video channels count
						if( _owner.Contains( "=" ) && int.TryParse( _owner.Split( '=' ).Last(), out var viewChannelsCount ) )
						{
							LicenseConstraints.VideoViewChannelMaxCount = viewChannelsCount;
						}
					}
					catch( Exception exception ) when( !exception.IsCritical() )
					{
						LicenseConstraints.VideoViewChannelMaxCount = 0;
						Log.Error( "Detecting VideoChannel count error in Guardant.", exception );
					}
				}
			}
			catch( Exception exception ) when( !exception.IsCritical() )
			{
				// Any failure while reading the dongle values resets all three limits to zero.
				LicenseConstraints.VideoProcessChannelMaxCount = 0;
				LicenseConstraints.VideoViewChannelMaxCount = 0;
				LicenseConstraints.ImageProcessChannelMaxCount = 0;
				Log.Error( "Detecting VideoChannel count error in Guardant.", exception );
			}
			if( _guradantType == GuardantType.Devel )
			{
				// Developer dongles always get these fixed limits, which override anything read
				// above.
				LicenseConstraints.VideoProcessChannelMaxCount = 4;
				LicenseConstraints.VideoViewChannelMaxCount = 1;
				LicenseConstraints.ImageProcessChannelMaxCount = 2;
			}
			if( gp.DongleInformation.FirmwareVersion <= LegacyDongleFirmwareVersion )
			{
				// Legacy firmware dongles can get a per-owner video processing limit that
				// overrides the dongle value.
				ForCustomers( _owner );
			}

			Log.Info( $"License constraints: {LicenseConstraints}." );

			_decoder = new GuardantDecoder( gp );
			// Dongle plug events are forwarded as this service's DongleInserted and DonglePulled
			// events, with the service as the sender.
			gp.DongleConnected += OnDongleInserted;
			gp.DongleDisconnected += OnDongleRemoved;
		}

		private void OnDongleRemoved( object sender, EventArgs args )
		{
			DonglePulled?.Invoke( this, EventArgs.Empty );
		}

		private void OnDongleInserted( object sender, EventArgs args )
		{
			DongleInserted?.Invoke( this, EventArgs.Empty );
		}

		/// <summary>
		/// Get the public key from Guardant.
		/// </summary>
		/// <param name="guardantProtection">Connected Guardant</param>
		/// <returns>Public key</returns>
		private static string GetPublicKeyFromGuardant( GuardantProtection guardantProtection )
		{
			// Legacy firmware keeps the key as ASCII in plain dongle memory at a fixed offset and
			// length, padded with NUL bytes that are trimmed; newer firmware returns it from a
			// protected string item. Null rather than empty means no key, which marks a product
			// dongle as Old.
			if( guardantProtection.DongleInformation.FirmwareVersion <= LegacyDongleFirmwareVersion )
			{
				const uint offset = 200;
				const int size = 176;
				var buf = guardantProtection.ReadMemory( offset, size );
				var pubKey = Encoding.ASCII.GetString( buf ).Trim( '\0' );
				if( !String.IsNullOrWhiteSpace( pubKey ) )
				{
					return pubKey;
				}
				return null;
			}

			var res = guardantProtection.ReadProtectedString( Convert.ToInt32( 3 ), Encoding.ASCII, 0 );
			return !String.IsNullOrWhiteSpace( res ) ? res : null;
		}

		public int GetVideoChannelsCount( ChannelIntend intend, int requestedCount )
		{
			Verify.Argument.IsNotNegative( requestedCount, nameof( requestedCount ) );
			Verify.State.IsNotDisposed( this, IsDisposed );
			Verify.State.IsTrue( IsInitialized, $"{nameof( ProtectionService )} is not initialized." );

			int max;
			switch( intend )
			{
				case ChannelIntend.VideoProcess:
					max = LicenseConstraints.VideoProcessChannelMaxCount;
					break;
				case ChannelIntend.VideoView:
					max = LicenseConstraints.VideoViewChannelMaxCount;
					break;
				case ChannelIntend.ImageProcess:
					max = LicenseConstraints.ImageProcessChannelMaxCount;
					break;
				default:
					throw new ArgumentException( "Invalid value.", nameof( intend ) );
			}
			// Caps the request at the licence limit for the given purpose: asking for 8 with a
			// limit of 4 returns 4, and asking for 2 returns 2.
			return Math.Min( requestedCount, max );
		}

		public IDecoder GetDecoder()
		{
			Verify.State.IsNotDisposed( this, IsDisposed );
			Verify.State.IsTrue( IsInitialized, $"{nameof( ProtectionService )} is not initialized." );

			return _decoder;
		}

		public void ValidAllowDate()
		{
			Verify.State.IsNotDisposed( this, IsDisposed );
			Verify.State.IsTrue( IsInitialized, $"{nameof( ProtectionService )} is not initialized." );

			DateTime now = DateTime.Now;
			// A begin or end date of MinValue is treated as unbounded on that side.
			if( ( LicenseConstraints.BeginAllowedDate != DateTime.MinValue && now < LicenseConstraints.BeginAllowedDate ) ||
				( LicenseConstraints.EndAllowedDate != DateTime.MinValue && now > LicenseConstraints.EndAllowedDate ) )
			{
				throw new ProtectionException( ProtectionErrorCode.LicenseDateExpired );
			}
			var date = new AssemblyInfo( System.Reflection.Assembly.GetAssembly( typeof( Kernel ) ) ).CommitDate;
			// A Kernel assembly committed more than AllowUpdatedPeriodInMonth months after the
			// licence begin date is refused; a missing commit date or begin date skips this check.
			if( LicenseConstraints.BeginAllowedDate != DateTime.MinValue && date != null && date > LicenseConstraints.BeginAllowedDate.AddMonths( AllowUpdatedPeriodInMonth ) )
			{
				throw new ProtectionException( ProtectionErrorCode.TooNewVersion );
			}
		}

		public SignaturePermission VerifySignature( Signature signature )
		{
			Verify.Argument.IsNotNull( signature, nameof( signature ) );
			Verify.State.IsNotDisposed( this, IsDisposed );
			Verify.State.IsTrue( IsInitialized, $"{nameof( ProtectionService )} is not initialized." );

			// Developer and Old dongles have no licence file and allow every signature; otherwise
			// a missing table or an unlisted signature gives Undefined.
			if( _guradantType == GuardantType.Devel || _guradantType == GuardantType.Old )
			{
				return SignaturePermission.Allow;
			}
			var signaturePermissions = LicenseConstraints.Signatures;
			if( signaturePermissions == null )
			{
				return SignaturePermission.Undefined;
			}
			SignaturePermission result;
			return !signaturePermissions.TryGetValue( signature, out result ) ? SignaturePermission.Undefined : result;
		}

		/// <summary>
		/// Fixed video processing limits for particular owner names, compared ignoring case; any
		/// other owner keeps the value read from the dongle.
		/// </summary>
		private void ForCustomers( string owner )
		{
			if( String.Equals( owner, "AM SyviRel", StringComparison.InvariantCultureIgnoreCase ) )
			{
				LicenseConstraints.VideoProcessChannelMaxCount = 4;
			}
			else if( String.Equals( owner, "AM fentabex", StringComparison.InvariantCultureIgnoreCase ) )
			{
				LicenseConstraints.VideoProcessChannelMaxCount = 6;
			}
			else if( String.Equals( owner, "AM CalbeLia", StringComparison.InvariantCultureIgnoreCase ) )
			{
				LicenseConstraints.VideoProcessChannelMaxCount = 2;
			}
		}
	}

	/// <summary>
	/// The ProtectionService constructor copies these values into its fields, so later changes to
	/// this object have no effect on that service.
	/// </summary>
	internal sealed class ProtectionServiceParameters
	{
		public ProgramKind ProgramKind { get; set; }
		public bool AllowRemoteDongles { get; set; }
		public ITrialController TrialController { get; set; }
		public bool DelayInitialization { get; set; }
		public string LicenseFileLocation { get; set; }
	}
}
