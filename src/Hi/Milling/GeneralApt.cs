/*
 * Describes a general APT milling-tool profile by seven numbers: diameter, Rc, Rr, Rz, alpha, beta
 * and flute height. It reads and writes these as XML, compares and hashes them, and checks that
 * they agree with each other. When they agree, it lazily builds an AptDerivative that supplies the
 * bounding box, STL mesh and Zr contour. Every setter calls ClearCache, which bumps a shared
 * version counter. The cached self-agreement status and derivative are each tagged with the
 * version they were computed under, and a stale or concurrently invalidated result is recomputed
 * or left unpublished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using SyraVo;
using Hi.Common.XmlUtils;
using Hi.Common;
using Hi.Common.Messages;
using SyraVo.Resolution;
using HiRes=Resources.Strings;

namespace Hi.Milling {
	namespace Apts {

		/// <summary>
		/// F.Rz = Rr * tan(F.alpha)+ Rc / cos(F.alpha)
		/// </summary>
		[DisplayName( "APT-General" )]
		public class GeneralApt: IAptBased, IGetGeneralApt, IAbstractNote, IGetDiameter, IGetFluteHeight, IExpandToBox3d, IMakeXmlSource, IDuplicate,
			IEquatable<GeneralApt>, IAptRc, IAptRr, IAptRz, IAptAlpha, IAptBeta, IGetZrContour, IToXElement, IGenStl, IClearCache {

			/// <summary>
			/// Registers the six specialised APT types first and then this type's generator under
			/// XName, using XFactory.Default when no factory is given. TryAdd keeps any generator
			/// already registered under that name.
			/// </summary>
			public static void Reg( XFactory? factory = null ) {
				if ( factory == null ) factory = XFactory.Default;
				ExactColumnApt.Reg( factory );
				ColumnApt.Reg( factory );
				BallApt.Reg( factory );
				BullNoseApt.Reg( factory );
				ConeApt.Reg( factory );
				TaperApt.Reg( factory );
				factory.Generators.TryAdd( XName, (src, baseDirectory, relFile, progress, res) => new GeneralApt( src ) );
			}

			/// <summary>
			/// Backing fields for the properties below; each setter clears the caches so status and
			/// derivative are rebuilt from the new values.
			/// </summary>
			private double diameter, rc, rr, rz, fluteHeight, alpha, beta;
			public double Diameter_mm { get => diameter; set { diameter = value; ClearCache(); } }
			public double Rc_mm { get => rc; set { rc = value; ClearCache(); } }
			public double Rr_mm { get => rr; set { rr = value; ClearCache(); } }
			public double Rz_mm { get => rz; set { rz = value; ClearCache(); } }
			public double FluteHeight_mm { get => fluteHeight; set { fluteHeight = value; ClearCache(); } }
			public double Alpha_rad { get => alpha; set { alpha = value; ClearCache(); } }
			/// <summary>
			/// The degree setter writes through Alpha_rad, so it clears the cache too; the same
			/// holds for Beta_deg.
			/// </summary>
			public double Alpha_deg { get => SyraVo.MathUtil.ToDeg( Alpha_rad ); set => Alpha_rad = SyraVo.MathUtil.ToRad( value ); }
			public double Beta_rad { get => beta; set { beta = value; ClearCache(); } }
			public double Beta_deg { get => SyraVo.MathUtil.ToDeg( Beta_rad ); set => Beta_rad = SyraVo.MathUtil.ToRad( value ); }

			/// <summary>
			/// A zero Rc, Rr, Rz, alpha or beta contributes a fixed resource text instead of a
			/// formatted value; diameter and flute height are always formatted.
			/// </summary>
			public string AbstractNote { get => HiRes.GetText173() + FluteHeight_mm.ToString( HiRes.GetText157() ) + HiRes.GetText158() + Diameter_mm.ToString( HiRes.GetText157() )
				+ ( Rc_mm == 0 ? HiRes.GetText108() : HiRes.GetText163() + Rc_mm.ToString( HiRes.GetText164() ) )
				+ ( Rr_mm == 0 ? HiRes.GetText108() : HiRes.GetText174() + Rr_mm.ToString( HiRes.GetText164() ) )
				+ ( Rz_mm == 0 ? HiRes.GetText108() : HiRes.GetText175() + Rz_mm.ToString( HiRes.GetText164() ) )
				+ ( Alpha_rad == 0 ? HiRes.GetText108() : HiRes.GetText170() + Alpha_deg.ToString( HiRes.GetText171() ) )
				+ ( Beta_rad == 0 ? HiRes.GetText108() : HiRes.GetText176() + Beta_deg.ToString( HiRes.GetText171() ) ); }

			public GeneralApt() { }

			/// <summary>
			/// Note the argument order: flute height comes last, after the two angles, which are in
			/// radians. Each assignment goes through a property, so each one clears the cache.
			/// </summary>
			public GeneralApt( double D, double R0, double Rr, double Rz, double alpha_rad, double beta_rad, double fluteH ) {
				this.Diameter_mm = D;
				this.Rc_mm = R0;
				this.Rr_mm = Rr;
				this.Rz_mm = Rz;
				this.Alpha_rad = alpha_rad;
				this.Beta_rad = beta_rad;
				this.FluteHeight_mm = fluteH;
			}

			public GeneralApt( GeneralApt src ):
				this( src.Diameter_mm, src.Rc_mm, src.Rr_mm, src.Rz_mm, src.Alpha_rad, src.Beta_rad, src.FluteHeight_mm ) { }

			public static string XName => HiRes.GetText177();

			/// <summary>
			/// The diameter, Rr and Rz elements are dereferenced without a null check, so a missing
			/// one throws. Rc and flute height each accept either of two element names, preferring
			/// the first. Alpha and beta are read as degrees and converted to radians. Absent
			/// optional elements leave the value at 0.
			/// </summary>
			public GeneralApt( XElement src ) {
				Diameter_mm = XmlConvert.ToDouble( src.Element( HiRes.GetText154() ).Value );
				if ( src.Element( HiRes.GetText160() ) != null ) Rc_mm = XmlConvert.ToDouble( src.Element( HiRes.GetText160() ).Value );
				else if ( src.Element( HiRes.GetText161() ) != null ) Rc_mm = XmlConvert.ToDouble( src.Element( HiRes.GetText161() ).Value );
				Rr_mm = XmlConvert.ToDouble( src.Element( HiRes.GetText178() ).Value );
				Rz_mm = XmlConvert.ToDouble( src.Element( HiRes.GetText179() ).Value );
				if ( src.Element( HiRes.GetText168() ) != null ) Alpha_rad = SyraVo.MathUtil.ToRad( XmlConvert.ToDouble( src.Element( HiRes.GetText168() ).Value ) );
				if ( src.Element( HiRes.GetText180() ) != null ) Beta_rad = SyraVo.MathUtil.ToRad( XmlConvert.ToDouble( src.Element( HiRes.GetText180() ).Value ) );
				if ( src.Element( HiRes.GetText181() ) != null ) FluteHeight_mm = XmlConvert.ToDouble( src.Element( HiRes.GetText181() ).Value );
				else if ( src.Element( HiRes.GetText155() ) != null ) FluteHeight_mm = XmlConvert.ToDouble( src.Element( HiRes.GetText155() ).Value );
			}

			public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly ) {
				return ToXElement();
			}

			/// <summary>
			/// Writes angles in degrees to match the XElement constructor. Rc and flute height
			/// always use the first of their two accepted names, so a round trip normalises the
			/// element names.
			/// </summary>
			public XElement ToXElement() => new XElement( XName,
				new XElement( HiRes.GetText154(), Diameter_mm ),
				new XElement( HiRes.GetText160(), Rc_mm ),
				new XElement( HiRes.GetText178(), Rr_mm ),
				new XElement( HiRes.GetText179(), Rz_mm ),
				new XElement( HiRes.GetText168(), Alpha_deg ),
				new XElement( HiRes.GetText180(), Beta_deg ),
				new XElement( HiRes.GetText181(), FluteHeight_mm ) );

			/// <summary>
			/// The res arguments are ignored; the copy carries all seven values and starts with
			/// empty caches.
			/// </summary>
			public object Duplicate( params object[]? res ) =>
				new GeneralApt() {
					Diameter_mm = this.Diameter_mm,
					Rc_mm = this.Rc_mm,
					Rr_mm = this.Rr_mm,
					Rz_mm = this.Rz_mm,
					Alpha_rad = this.Alpha_rad,
					Beta_rad = this.Beta_rad,
					FluteHeight_mm = this.FluteHeight_mm,
				};

			public GeneralApt GetGeneralApt() => this;

			public override string ToString() =>
				$"{HiRes.GetText182()}{Diameter_mm}{HiRes.GetText183()}{Rc_mm}{HiRes.GetText184()}{Rr_mm}{HiRes.GetText185()}{Rz_mm}{HiRes.GetText186()}{Alpha_deg}{HiRes.GetText187()}{Beta_deg}{HiRes.GetText188()}{FluteHeight_mm}{HiRes.GetText189()}";

			public override bool Equals( object? obj ) => this.Equals( obj as GeneralApt );

			/// <summary>
			/// Mixes the same seven values that Equals compares, so instances that are equal
			/// produce the same hash.
			/// </summary>
			public override int GetHashCode() {
				int hashCode = -1593329965;
				hashCode = hashCode * -1521134295 + Diameter_mm.GetHashCode();
				hashCode = hashCode * -1521134295 + Rc_mm.GetHashCode();
				hashCode = hashCode * -1521134295 + Rr_mm.GetHashCode();
				hashCode = hashCode * -1521134295 + Rz_mm.GetHashCode();
				hashCode = hashCode * -1521134295 + FluteHeight_mm.GetHashCode();
				hashCode = hashCode * -1521134295 + Alpha_rad.GetHashCode();
				hashCode = hashCode * -1521134295 + Beta_rad.GetHashCode();
				return hashCode;
			}

			/// <summary>
			/// Compares the values exactly, with no tolerance, so values that differ only by
			/// rounding count as unequal; a NaN field makes an instance unequal even to itself.
			/// </summary>
			public bool Equals( GeneralApt? src ) =>
				src is not null
				&& Diameter_mm == src.Diameter_mm
				&& Rc_mm == src.Rc_mm
				&& Rr_mm == src.Rr_mm
				&& Rz_mm == src.Rz_mm
				&& FluteHeight_mm == src.FluteHeight_mm
				&& Alpha_rad == src.Alpha_rad
				&& Beta_rad == src.Beta_rad;

			/// <summary>
			/// With beta zero, the box is built directly without the derivative. For example, D=10
			/// and flute height 30 give (-5,-5,0) to (5,5,30). Otherwise the derivative supplies
			/// the box, and dst stays unchanged when the parameters are refused or construction
			/// failed.
			/// </summary>
			public void ExpandToBox3d( ref box3d_t dst ) {
				if ( Beta_rad == 0 ) {
					double v = Diameter_mm / 2;
					var box = new box3d_t( new vec3d_t( -v, -v, 0 ), new vec3d_t( v, v, FluteHeight_mm ) );
					box.ExpandToBox3d( ref dst );
					return;
				}
				AptDerivative?.ExpandToBox3d( ref dst );
			}

			/// <summary>
			/// Nulls both caches and then increments the version atomically; a computation still
			/// running under the old version sees the mismatch and does not publish its result.
			/// </summary>
			public void ClearCache() {
				optAptDerivative = null;
				optStatus = null;
				Interlocked.Increment( ref ver );
			}

			/// <summary>
			/// Absolute tolerance below which the user-entered Rz_mm and Diameter_mm are considered consistent with the other parameters.
			/// A floor on the scale keeps the tolerance bounded away from zero for a small diameter.
			/// </summary>
			public static double SelfAgreementTolerance_mm( double diameter_mm ) => 0.0001 * Math.Max( Math.Abs( diameter_mm ), 1.0 );

			/// <summary>
			/// Rz_mm the parameters force: Rr_mm*tan(alpha)+Rc_mm/cos(alpha).
			/// </summary>
			public static double SelfAgreeingRz_mm( double rr_mm, double rc_mm, double alpha_rad ) => rr_mm * Math.Tan( alpha_rad ) + rc_mm / Math.Cos( alpha_rad );

			/// <summary>
			/// Diameter_mm the parameters force.
			/// Returns NaN when tan(alpha)*tan(beta)>=1.
			/// </summary>
			public static double SelfAgreeingDiameter_mm( double rr_mm, double rc_mm, double alpha_rad, double beta_rad ) {
				// The negated comparison also rejects a NaN denominator. Example: rr=4, rc=1,
				// alpha=0, beta=0 gives tb=0, den=1, rz=1, a=1, b=5, and a diameter of 2*5/1=10.
				double tb = Math.Tan( beta_rad );
				double den = 1.0 - Math.Tan( alpha_rad ) * tb;
				if ( !( den > 0 ) ) return double.NaN;
				double rz = SelfAgreeingRz_mm( rr_mm, rc_mm, alpha_rad );
				double a = rz - rc_mm * Math.Sin( beta_rad );
				double b = rr_mm + rc_mm * Math.Cos( beta_rad );
				return 2.0 * ( b - a * tb ) / den;
			}

			/// <summary>
			/// Reason this parameter set specifies no tool, or null where it does.
			/// </summary>
			public string SelfAgreementNote => SelfAgreementStatus().Note;

			/// <summary>
			/// True when the parameters admit no tool or do not agree with each other.
			/// </summary>
			public bool RefusesGeometry => SelfAgreementStatus().Refuses;

			private NoteCache? optStatus;
			private DerivativeCache? optAptDerivative;
			private int ver;

			/// <summary>
			/// Returns the snapshot only if its version matches the current counter. A freshly
			/// computed result is returned to the caller even when it is not stored.
			/// </summary>
			private NoteCache SelfAgreementStatus() {
				NoteCache? snap = optStatus;
				int token = Volatile.Read( ref ver );
				if ( snap != null && snap.Version == token ) return snap;
				var computed = ComputeSelfAgreementStatus();
				var rebuilt = new NoteCache( token, computed.Note, computed.RefusesGeometry );
				// Publish only if no concurrent clear has moved the version past the token the computation was bound to.
				if ( token == Volatile.Read( ref ver ) ) optStatus = rebuilt;
				return rebuilt;
			}

			/// <summary>
			/// Range checks come first and are written as negated comparisons so that NaN fails
			/// them. Alpha must lie in [0, π/2); beta has only an upper bound, so negative beta
			/// passes. Any range failure returns at once, before the consistency checks.
			/// </summary>
			private (string? Note, bool RefusesGeometry) ComputeSelfAgreementStatus() {
				var notes = new List<string>();

				if ( !( Alpha_rad >= 0 ) || !( Alpha_rad < Math.PI / 2 ) ) {
					notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText190(), Alpha_deg ) ) );
				}
				if ( !( Beta_rad < Math.PI / 2 ) ) {
					notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText191(), Beta_deg ) ) );
				}
				if ( !( Rc_mm >= 0 ) ) notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText192(), Rc_mm ) ) );
				if ( !( Rr_mm >= 0 ) ) notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText193(), Rr_mm ) ) );
				if ( notes.Count > 0 ) return new( JoinNotes( notes ), true );

				// Tolerance example: D=10 gives 0.001 mm; D=0.5 is floored to scale 1 and gives
				// 0.0001 mm.
				double tol = SelfAgreementTolerance_mm( Diameter_mm );
				double ta = Math.Tan( Alpha_rad );
				double tb = Math.Tan( Beta_rad );
				double den = 1.0 - ta * tb;

				// With no corner radius, Rz must equal Rr·tan(alpha). Example: Rr=5, alpha=45°
				// expects Rz=5.
				if ( Rc_mm == 0 ) {
					double fromProfile1 = Rr_mm * ta;
					if ( !( Math.Abs( Rz_mm - fromProfile1 ) <= tol ) )
						notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText194(), Rr_mm, Rz_mm, Alpha_deg, fromProfile1 ) ) );

					if ( !( den > 0 ) ) {
						notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText195(), Beta_deg, Alpha_deg ) ) );
					} else {
						// Uses the entered Rz rather than the derived one. Example: Rr=5, Rz=0,
						// beta=0 gives den=1 and a diameter of 10.
						double diameterFromProfile1 = 2.0 * ( Rr_mm - Rz_mm * tb ) / den;
						// The diameter mismatch is halved before comparing, so the tolerance
						// applies to the radius.
						if ( !( Math.Abs( Diameter_mm - diameterFromProfile1 ) / 2 <= tol ) )
							notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText196(), Diameter_mm, Beta_deg, diameterFromProfile1 ) ) );
					}
					if ( notes.Count == 0 ) return new( null, false );
					return new( JoinNotes( notes ), true );
				}

				// With a corner radius, Rz must match Rr·tan(alpha)+Rc/cos(alpha) within the
				// tolerance.
				double rzFromProfile = SelfAgreeingRz_mm( Rr_mm, Rc_mm, Alpha_rad );
				if ( !( Math.Abs( Rz_mm - rzFromProfile ) <= tol ) )
					notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText197(), Alpha_deg, Rc_mm, Rr_mm, Rz_mm, rzFromProfile ) ) );

				// A non-positive 1−tan(alpha)·tan(beta) means the diameter cannot be derived, so
				// it is reported instead of computed.
				if ( !( den > 0 ) ) {
					notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText195(), Beta_deg, Alpha_deg ) ) );
				} else {
					double diameterFromProfile = SelfAgreeingDiameter_mm( Rr_mm, Rc_mm, Alpha_rad, Beta_rad );
					if ( !( Math.Abs( Diameter_mm - diameterFromProfile ) / 2 <= tol ) )
						notes.Add( FormattableString.Invariant( FormattableStringFactory.Create( HiRes.GetText198(), Diameter_mm, Beta_deg, Rc_mm, Rr_mm, rzFromProfile, Alpha_deg, diameterFromProfile ) ) );
				}
				if ( notes.Count == 0 ) return new( null, false );
				return new( JoinNotes( notes ), true );
			}

			/// <summary>
			/// Refused parameters cache a null derivative without attempting construction. A
			/// construction exception is shown on the message board and a null is cached, so it is
			/// not retried until the next ClearCache.
			/// </summary>
			public AptDerivative? AptDerivative {
				get {
					DerivativeCache? snap = optAptDerivative;
					int token = Volatile.Read( ref ver );
					if ( snap != null && snap.Version == token ) return snap.Derivative;

					AptDerivative? result = null;
					if ( !RefusesGeometry ) {
						try {
							result = new AptDerivative( this );
						}
						catch ( Exception e ) {
							MessageBoardUtil.ShowFailed( HiRes.GetText199(), e.ToString() );
						}
					}

					// A clear landing during construction advances ver and the store is dropped rather than published against a stale token.
					var rebuilt = new DerivativeCache( token, result );
					if ( token == Volatile.Read( ref ver ) ) optAptDerivative = rebuilt;
					return result;
				}
			}

			/// <summary>
			/// Null when the derivative is null.
			/// </summary>
			public Stl? GenStl( IPolarResolution2d polarResolution ) => AptDerivative?.GenStl( polarResolution );

			/// <summary>
			/// Null when the derivative is null.
			/// </summary>
			public IList<PairZr>? GetZrContour( double latitudeAngleResolution_rad ) => AptDerivative?.GetZrContour( latitudeAngleResolution_rad );

			/// <summary>
			/// Immutable pair of a version token and status, so a reader sees version and values
			/// from one computation.
			/// </summary>
			private sealed record NoteCache( int Version, string? Note, bool Refuses );

			/// <summary>
			/// Immutable pair of a version token and derivative, which may be a cached null.
			/// </summary>
			private sealed record DerivativeCache( int Version, AptDerivative? Derivative );
			
			/// <summary>
			/// Joins the notes with one resource separator and appends a fixed resource suffix.
			/// </summary>
			internal static string JoinNotes( List<string> notes ) => String.Join( HiRes.GetText5(), notes ) + HiRes.GetText75();

		}

		/// <summary>
		/// Alpha_deg is a default interface member derived from Alpha_rad, so implementers only
		/// store radians.
		/// </summary>
		public interface IAptAlpha {
			/// <summary>rad</summary>
			double Alpha_rad { get; set; }
			/// <summary>deg</summary>
			public double Alpha_deg { get => SyraVo.MathUtil.ToDeg( Alpha_rad ); set => Alpha_rad = SyraVo.MathUtil.ToRad( value ); }
		}

		public interface IAptBeta {
			/// <summary>rad</summary>
			double Beta_rad { get; set; }
			/// <summary>
			/// Converts through Beta_rad in both directions, so only radians are stored.
			/// </summary>
			public double Beta_deg { get => SyraVo.MathUtil.ToDeg( Beta_rad ); set => Beta_rad = SyraVo.MathUtil.ToRad( value ); }
		}
	}
}
