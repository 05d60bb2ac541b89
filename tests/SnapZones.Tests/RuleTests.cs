/*
 * Checks, one rule per test, how zones are filtered, copied, snapped and totalled. Each test
 * builds a small folder of zones and segments, runs it through the window, and reads the log, the
 * lettered reports and the OiledLineSegments shapefiles. Most cases reuse one straight north–south
 * segment at longitude -89 with a zone over its middle, so most expected lengths are whole
 * multiples of zoneMeters. Only the rule under test changes from case to case.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xunit;

namespace SnapZones.Tests
{
	// the rules that the snapping and the reports rest on, each run through the main window
	public class RuleTests
	{
		// a segment 0.02 degrees of latitude long, and a zone along its middle 0.01 degrees
		private const string segmentLine = "-89 30,-89 30.02";
		/// <summary>
		/// The zone's ends sit exactly on the segment, at a quarter and three quarters of its
		/// length, so snapping leaves them where they are.
		/// </summary>
		private const string zoneLine = "-89 30.005,-89 30.015";
		/// <summary>
		/// This is the expected snapped length of one zone laid on zoneLine.
		/// </summary>
		private static readonly double zoneMeters = 0.01 * Shapes.METERSPERDEGREELAT;

		/// <summary>
		/// The default of 10 matches the window's starting value. The directory is returned so the
		/// caller can read the reports and log written into it.
		/// </summary>
		private static string Run( string[][] zones, string[][] segments, decimal maxSnapDistanceMeters = 10 )
		{
			string directory = Shapes.Folder( zones, segments );
			Shapes.Run( directory, maxSnapDistanceMeters );
			return directory;
		}

		private static string Report( string directory, string letter )
		{
			return Shapes.Output( directory, "snapping_report_*_" + letter + ".txt" );
		}

		[Fact]
		public void CategoryTextIsMappedToCodesAndUnknownCategoriesAreExcluded()
		{
			// "Heavy TB Oiling" becomes Heavy_TB and "Tar Balls" becomes Mod_TB. "UNDETERMINED" is
			// logged as Undefined and excluded, while "Very light" is excluded under its own name.
			// The two excluded zones span the whole LAJF segment, so if either were kept, the MAX
			// OILING total would exceed the 2 × zoneMeters asserted below.
			string directory = Run( new string[][] {
				Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy TB Oiling", "10A", zoneLine ),
				Shapes.Zone( "LASB-0001-Z1", "2010-10-01", "LASB-0001", "Tar Balls", "10A", zoneLine ),
				Shapes.Zone( "LAJF-0001-Z2", "2010-10-01", "LAJF-0001", "UNDETERMINED", "10A", segmentLine ),
				Shapes.Zone( "LAJF-0001-Z3", "2010-10-01", "LAJF-0001", "Very light", "10A", segmentLine ) },
				new string[][] { Shapes.Segment( "LAJF-0001", "", segmentLine ), Shapes.Segment( "LASB-0001", "", segmentLine ) } );

			Assert.Contains( "Oiling categories of zones that were EXCLUDED: \n    Undefined\n    Very light\nZones remaining after category exclusion: 2", Shapes.Output( directory, "*_log.txt" ) );
			string report = Report( directory, "A" );
			Assert.Contains( "LAJF\tHeavy_TB\t" + Shapes.Miles( zoneMeters ), report );
			Assert.Contains( "LASB\tMod_TB\t" + Shapes.Miles( zoneMeters ), report );
			Assert.Contains( "snappedZones miles using MAX OILING: " + Shapes.Miles( 2 * zoneMeters ), report );
		}

		[Fact]
		public void ZonesOfAChildSegmentAreCopiedToItsParentOneLevelUp()
		{
			// The chain runs LAJF-0002 to its parent LAJF-0001 to its parent LAJF-0000. The zone
			// on LAJF-0002 is copied one level up only, so LAJF-0001 gets a row and LAJF-0000 gets
			// none.
			string directory = Run( new string[][] { Shapes.Zone( "LAJF-0002-Z1", "2010-10-01", "LAJF-0002", "Heavy", "10A", zoneLine ) },
				new string[][] { Shapes.Segment( "LAJF-0000", "", segmentLine ), Shapes.Segment( "LAJF-0001", "LAJF-0000", segmentLine ), Shapes.Segment( "LAJF-0002", "LAJF-0001", segmentLine ) } );

			Assert.Contains( "Duplicated 1 child zones to parents", Shapes.Output( directory, "*_log.txt" ) );
			string report = Report( directory, "A" );
			// Both rows show the full zoneMeters, and the rounded column shows it to one decimal.
			Assert.Contains( "rounded\nLAJF-0001\t" + zoneMeters.ToString( "0.000" ) + "\t" + zoneMeters.ToString( "0.0" ) + "\nLAJF-0002\t" + zoneMeters.ToString( "0.000" ) + "\t", report );
			Assert.DoesNotContain( "LAJF-0000\t", report );
		}

		[Fact]
		public void SegmentsAreSplitTo5000MetresAndZoneEndsAreInsertedAsVertices()
		{
			// 0.108 degrees is about 12,000 m, so two vertices split it into three pieces
			string directory = Run( new string[][] { Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy", "10A", "-89 30.01,-89 30.05" ) },
				new string[][] { Shapes.Segment( "LAJF-0001", "", "-89 30,-89 30.108" ) } );

			// The 4 segment points are the 2 original ends plus the 2 split vertices.
			Assert.Contains( "(4 segment points, 2 zone points)", Shapes.Output( directory, "*_log.txt" ) );
			// the zone's ends fall inside the first two pieces, and the split vertex between them parts the zone in two
			Assert.Equal( 2, Shapes.Read( Directory.GetFiles( directory, "OiledLineSegments_*_A.shp" )[0] ).Count );
			// The two pieces still add up to the zone's whole 0.04 degrees of latitude.
			Assert.Contains( "snappedZones miles using MAX OILING: " + Shapes.Miles( 0.04 * Shapes.METERSPERDEGREELAT ), Report( directory, "A" ) );
		}

		[Fact]
		public void ZoneVerticesFartherThanTheMaximumSnapDistanceAddNothing()
		{
			// the zone runs 0.0005 degrees of longitude east of the segment
			double offsetMeters = 0.0005 * Math.Cos( 30.01 * Math.PI / 180 ) * Shapes.METERSPERDEGREELAT;
			string[][] zones = new string[][] { Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy", "10A", "-88.9995 30.005,-88.9995 30.015" ) };
			string[][] segments = new string[][] { Shapes.Segment( "LAJF-0001", "", segmentLine ) };

			// At 90% of the offset, rounded to the window's two decimal places, neither zone end
			// reaches the segment. The log reports the missing index and the total stays 0.000.
			string tooFar = Run( zones, segments, Math.Round( (decimal)offsetMeters * 0.9m, 2 ) );
			Assert.Contains( "did not find subGeometryIndex1 for LAJF-0001-Z1", Shapes.Output( tooFar, "*_log.txt" ) );
			Assert.Contains( "snappedZones miles using MAX OILING: 0.000", Report( tooFar, "A" ) );
			// At 110% both ends snap onto x = -89 at the same latitudes, so the snapped length is
			// the full zoneMeters.
			string nearEnough = Run( zones, segments, Math.Round( (decimal)offsetMeters * 1.1m, 2 ) );
			Assert.Contains( "snappedZones miles using MAX OILING: " + Shapes.Miles( zoneMeters ), Report( nearEnough, "A" ) );
		}

		[Fact]
		public void OverlappingZonesCountAPieceOnceWithTheMajorityHabitat()
		{
			// LAJF-0001 carries three zones on the same stretch: Light 3A, Heavy 10A and Light
			// 10A. Max oiling picks Heavy, and the habitat follows the 10A majority, two of three,
			// so it is Marsh rather than Beach. The other segments each carry one zone: 3A gives
			// Beach and 1A gives Other.
			string directory = Run( new string[][] {
				Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Light", "3A", zoneLine ),
				Shapes.Zone( "LAJF-0001-Z2", "2010-10-01", "LAJF-0001", "Heavy", "10A", zoneLine ),
				Shapes.Zone( "LAJF-0001-Z3", "2010-10-01", "LAJF-0001", "Light", "10A", zoneLine ),
				Shapes.Zone( "LASB-0001-Z1", "2010-10-01", "LASB-0001", "Moderate", "3A", zoneLine ),
				Shapes.Zone( "LASM-0001-Z1", "2010-10-01", "LASM-0001", "Moderate", "1A", zoneLine ),
				Shapes.Zone( "LATB-0001-Z1", "2010-10-01", "LATB-0001", "Light", "", zoneLine ) },
				new string[][] { Shapes.Segment( "LAJF-0001", "", segmentLine ), Shapes.Segment( "LASB-0001", "", segmentLine ), Shapes.Segment( "LASM-0001", "", segmentLine ), Shapes.Segment( "LATB-0001", "", segmentLine ) } );

			string report = Report( directory, "A" );
			Assert.Contains( "rounded\nLAJF-0001\t" + zoneMeters.ToString( "0.000" ) + "\t", report );
			// Six zones but four segments: each stretch counts once, so the total is 4 ×
			// zoneMeters.
			Assert.Contains( "snappedZones miles using MAX OILING: " + Shapes.Miles( 4 * zoneMeters ), report );
			Assert.Contains( "LA\tMarsh\tHeavy\t" + Shapes.Miles( zoneMeters ), report );
			Assert.Contains( "LA\tBeach\tModerate\t" + Shapes.Miles( zoneMeters ), report );
			Assert.Contains( "LA\tOther\tModerate\t" + Shapes.Miles( zoneMeters ), report );
			// a zone with no ESI type takes its segment's Shoreline, 10A
			Assert.Contains( "LA\tMarsh\tLight\t" + Shapes.Miles( zoneMeters ), report );
		}

		[Fact]
		public void TheNewerSurveyGivesTheMostRecentCategoryAndStageIIIStartsOn20100901()
		{
			// LAJF-0001 has a newer Light zone over an older Heavy one. LAJF-0002 has two zones on
			// the same day, 2010-09-01, the first day of stage III. LAJF-0003's only zone falls
			// one day before stage III.
			string directory = Run( new string[][] {
				Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Light", "10A", zoneLine ),
				Shapes.Zone( "LAJF-0001-Z2", "2010-06-01", "LAJF-0001", "Heavy", "10A", zoneLine ),
				Shapes.Zone( "LAJF-0002-Z1", "2010-09-01", "LAJF-0002", "Light", "10A", zoneLine ),
				Shapes.Zone( "LAJF-0002-Z2", "2010-09-01", "LAJF-0002", "Moderate", "10A", zoneLine ),
				Shapes.Zone( "LAJF-0003-Z1", "2010-08-31", "LAJF-0003", "Heavy", "10A", zoneLine ) },
				new string[][] { Shapes.Segment( "LAJF-0001", "", segmentLine ), Shapes.Segment( "LAJF-0002", "", segmentLine ), Shapes.Segment( "LAJF-0003", "", segmentLine ) } );

			Dictionary<string, string> pieces = new Dictionary<string, string>();
			foreach( Dictionary<string, string> piece in Shapes.Read( Directory.GetFiles( directory, "OiledLineSegments_*_A.shp" )[0] ) )
			{
				pieces[piece["segment"]] = String.Join( " ", piece["mr_oiling"], piece["mr_date"], piece["mr_oiling3"], piece["max_oiling"], piece["max_date"], piece["max_oil3"] );
			}
			// Most recent is Light (20101001) and max is Heavy (20100601). Only the Light zone is
			// in stage III, so both stage III fields are Light.
			Assert.Equal( "Light 20101001 Light Heavy 20100601 Light", pieces["LAJF-0001"] );
			// With dates tied, Moderate wins over Light for most recent as well as max. A date of
			// 20100901 counts as stage III.
			Assert.Equal( "Moderate 20100901 Moderate Moderate 20100901 Moderate", pieces["LAJF-0002"] );
			// The stage III fields are empty, which leaves double spaces in the joined string.
			Assert.Equal( "Heavy 20100831  Heavy 20100831 ", pieces["LAJF-0003"] );
			string report = Report( directory, "A" );
			Assert.Contains( "snappedZones miles using MOST-RECENT OILING: " + Shapes.Miles( 3 * zoneMeters ), report );
			// All three segments count for most recent, but LAJF-0003 drops out of the stage III
			// total: 3 versus 2 × zoneMeters.
			Assert.Contains( "snappedZones miles using MOST-RECENT OILING STAGE III ONLY: " + Shapes.Miles( 2 * zoneMeters ), report );
		}

		[Fact]
		public void NooZonesStayOutOfPotsAAndCAndCountOnlyInCAndD()
		{
			string directory = Run( new string[][] {
				Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy", "10A", zoneLine ),
				Shapes.Zone( "LAJF-0002-Z1", "2010-10-01", "LAJF-0002", "NOO", "10A", zoneLine ) },
				new string[][] { Shapes.Segment( "LAJF-0001", "", segmentLine ), Shapes.Segment( "LAJF-0002", "", segmentLine ) } );

			string[] letters = new string[] { "A", "B", "C", "D" };
			// By these numbers, the NOO piece is written only in B and D, and only D adds its
			// length, giving 2 × zoneMeters.
			int[] pieces = new int[] { 1, 2, 1, 2 };
			double[] meters = new double[] { zoneMeters, zoneMeters, zoneMeters, 2 * zoneMeters };
			for( int i = 0; i < 4; i++ )
			{
				string report = Report( directory, letters[i] );
				Assert.Contains( "snappedZones miles using MAX OILING: " + Shapes.Miles( meters[i] ), report );
				Assert.Contains( "snappedZones miles using MOST-RECENT OILING: " + Shapes.Miles( meters[i] ), report );
				// The LAJF NOO row appears exactly in the reports that keep the NOO piece.
				Assert.Equal( pieces[i] == 2, report.Contains( "LAJF\tNOO\t" ) );
				Assert.Equal( pieces[i], Shapes.Read( Directory.GetFiles( directory, "OiledLineSegments_*_" + letters[i] + ".shp" )[0] ).Count );
			}
		}

		[Fact]
		public void AZoneAcrossTheMouthOfAClosedSegmentIsWalkedTheShortWayRound()
		{
			// both segments are 0.004 degrees of latitude across the mouth and 0.02 degrees of longitude
			// deep; LAJF-0001 closes on itself, LAJF-0002 runs on past the mouth and stays open
			string directory = Run( new string[][] {
				Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy", "10A", "-89 29.998,-89 30.002" ),
				Shapes.Zone( "LAJF-0002-Z1", "2010-10-01", "LAJF-0002", "Heavy", "10A", "-88 29.998,-88 30.002" ) },
				new string[][] { Shapes.Segment( "LAJF-0001", "", "-89 30,-89 30.002,-88.98 30.002,-88.98 29.998,-89 29.998,-89 30" ), Shapes.Segment( "LAJF-0002", "", "-88 30.004,-88 30.002,-87.98 30.002,-87.98 29.998,-88 29.998,-88 29.996" ) } );

			// LAJF-0001 starts and ends at (-89, 30). The zone's ends match vertices at 30.002 and
			// 29.998, and the short way between them passes through the closing point: 0.004
			// degrees, not the 0.02-degree loop.
			Assert.Contains( "assuming an island mouth crossing in LAJF-0001-Z1", Shapes.Output( directory, "*_log.txt" ) );
			string report = Report( directory, "A" );
			Assert.Contains( "rounded\nLAJF-0001\t" + ( 0.004 * Shapes.METERSPERDEGREELAT ).ToString( "0.000" ) + "\t", report );
			// LAJF-0002's ends do not meet, and the open segment gets no row in report A.
			Assert.DoesNotContain( "LAJF-0002\t", report );
		}

		[Fact]
		public void TheGulfStatesCountiesAreReportedOnlyWhenNoSegmentIsInLouisiana()
		{
			string[] floridaZone = Shapes.Zone( "FLBA-0001-Z1", "2010-10-01", "FLBA-0001", "Heavy", "10A", zoneLine );
			string[] floridaSegment = Shapes.Segment( "FLBA-0001", "", segmentLine );
			string florida = Report( Run( new string[][] { floridaZone }, new string[][] { floridaSegment } ), "A" );
			Assert.Contains( "FL\tMarsh\tHeavy\t" + Shapes.Miles( zoneMeters ), florida );
			Assert.Contains( "FLBA\t" + Shapes.Miles( zoneMeters ) + "\t", florida );
			// With no Louisiana segment, the FL state rows and the FLBA prefix row appear and no
			// LAIB row is written.
			Assert.DoesNotContain( "LAIB\t", florida );

			string both = Report( Run( new string[][] { floridaZone, Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy", "10A", zoneLine ) }, new string[][] { floridaSegment, Shapes.Segment( "LAJF-0001", "", segmentLine ) } ), "A" );
			Assert.Contains( "LAJF\t" + Shapes.Miles( zoneMeters ) + "\t", both );
			Assert.DoesNotContain( "FLBA\t", both );
			// Once a LAJF segment is present, the FLBA and FL Marsh rows disappear, although the
			// Florida zone is still in the folder.
			Assert.DoesNotContain( "FL\tMarsh", both );
		}

		[Fact]
		public void LalpSegmentsAndZonesAreRenamedToLapl()
		{
			// The zone's segment value is empty, yet its length is reported under the renamed
			// LAPL-SEG-0001.
			string directory = Run( new string[][] { Shapes.Zone( "LALP-SEG-0001-Z1", "2010-10-01", "", "Heavy", "10A", zoneLine ) },
				new string[][] { Shapes.Segment( "LALP-SEG-0001", "", segmentLine ) } );

			string log = Shapes.Output( directory, "*_log.txt" );
			Assert.Contains( "renamed LALP segment to LAPL: LAPL-SEG-0001", log );
			Assert.Contains( "renamed LALP zone to LAPL: LAPL-SEG-0001-Z1", log );
			string report = Report( directory, "A" );
			Assert.Contains( "rounded\nLAPL-SEG-0001\t" + zoneMeters.ToString( "0.000" ) + "\t", report );
			// The prefix row uses the renamed first four letters, LAPL.
			Assert.Contains( "LAPL\t" + Shapes.Miles( zoneMeters ) + "\t", report );
		}
	}
}
