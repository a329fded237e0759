/*
 * Describes a tapered cutter by diameter, Rz, two angles and flute height, and round-trips it
 * through XML. Reg registers a generator under XName so an XFactory can rebuild instances with the
 * XElement constructor, which reads the same five element names that ToXElement writes. Angles are
 * held in radians, and the degree properties convert on each access.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using SyraVo;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace Hi.Milling.Apts;
/// <summary>
/// 테이퍼 보올 밀. 시계방향.
/// </summary>
[DisplayName( "APT-Taper" )]
public class TaperApt : IAptBased, IGetGeneralApt, IAbstractNote, IGetDiameter, IGetFluteHeight, IExpandToBox3d, IMakeXmlSource, IDuplicate, IAptRz, IAptAlpha, IAptBeta, IToXElement
{
	#region XmlUtils
	public static void Reg( XFactory? factory = null )
	{
		factory ??= XFactory.Default;
		// TryAdd keeps any generator already registered under XName, so repeated calls do not
		// replace it.
		factory.Generators.TryAdd ( XName, ( src, baseDirectory, relFile, progress, res )=> new TaperApt ( src ) );
	}

	/// <summary>
	/// Half the diameter times tan(alpha), e.g. diameter 10 mm and alpha 45° give 5 × 1 = 5 mm.
	/// </summary>
	public static double SelfAgreeingRz_mm( double diameter_mm, double alpha_rad )
		=> diameter_mm / 2 * Math.Tan( alpha_rad );
	public static string XName => $"{nameof ( TaperApt )}-a769a301-5c8c-49c1-80ae-9ebef30b93ef";
	public TaperApt( System.Xml.Linq.XElement src )
	{
		// A missing element makes .Value throw, and XmlConvert parses culture-invariant text.
		Diameter_mm = System.Xml.XmlConvert.ToDouble ( src.Element ( nameof ( Diameter_mm ) )!.Value );
		Rz_mm = System.Xml.XmlConvert.ToDouble ( src.Element ( nameof ( Rz_mm ) )!.Value );
		// XML stores degrees, and the Alpha_deg and Beta_deg setters convert them to the radians
		// actually kept.
		Alpha_deg = System.Xml.XmlConvert.ToDouble ( src.Element ( nameof ( Alpha_deg ) )!.Value );
		Beta_deg = System.Xml.XmlConvert.ToDouble ( src.Element ( nameof ( Beta_deg ) )!.Value );
		FluteHeight_mm = System.Xml.XmlConvert.ToDouble ( src.Element ( nameof ( FluteHeight_mm ) )!.Value );
	}
	public System.Xml.Linq.XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
		=> ToXElement ();
	public System.Xml.Linq.XElement ToXElement()
		=> new ( XName, [
			new System.Xml.Linq.XElement ( nameof ( Diameter_mm ), Diameter_mm ),
			new System.Xml.Linq.XElement ( nameof ( Rz_mm ), Rz_mm ),
			new System.Xml.Linq.XElement ( nameof ( Alpha_deg ), Alpha_deg ),
			new System.Xml.Linq.XElement ( nameof ( Beta_deg ), Beta_deg ),
			new System.Xml.Linq.XElement ( nameof ( FluteHeight_mm ), FluteHeight_mm ),
			] );
	/// <summary>
	/// Copies the radian values directly, which skips a degree round trip; res is ignored.
	/// </summary>
	public object Duplicate( params object[]? res )
		=> new TaperApt () {
			Diameter_mm = Diameter_mm,
			Rz_mm = Rz_mm,
			Alpha_rad = Alpha_rad,
			Beta_rad = Beta_rad,
			FluteHeight_mm = FluteHeight_mm,
			};
	#endregion
	/// <summary>
	/// 초기화되지 않은 인스턴스 생성.
	/// </summary>
	public TaperApt()
	{
	}
	public string AbstractNote
		=> $"height of flute = {FluteHeight_mm.ToString ( Strings.GetText157 () )}," +
		$" Diameter = { Diameter_mm.ToString ( Strings.GetText157 () )}," +
		$" Rz = { Rz_mm.ToString ( Strings.GetText164 () )}," +
		$" α = {Alpha_deg.ToString ( Strings.GetText171 () )}";
	public double Diameter_mm { get; set; }
	public double Rz_mm { get; set; }
	public double Alpha_rad { get; set; }
	public double Alpha_deg { get=> Alpha_rad.ToDeg(); set=> Alpha_rad = value.ToRad(); }
	public double Beta_rad { get; set; }
	public double Beta_deg { get=> Beta_rad.ToDeg(); set=> Beta_rad = value.ToRad(); }
	public double FluteHeight_mm { get; set; }
	public GeneralApt GetGeneralApt()
		=> new ( Diameter_mm, 0, Diameter_mm / 2, Rz_mm, Alpha_rad, Beta_rad, FluteHeight_mm );
	/// <summary>
	/// Builds a fresh GeneralApt on each call, so the box grows by the shape derived from the
	/// current property values.
	/// </summary>
	public void ExpandToBox3d( ref box3d_t dst)
			=> GetGeneralApt ().ExpandToBox3d ( ref dst );
}
