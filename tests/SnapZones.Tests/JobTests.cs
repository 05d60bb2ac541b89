/*
 * Runs each job of the program end to end. Every test builds a folder of zone and segment
 * shapefiles with Shapes.Folder, runs it through a SnapForm, and checks the output: the four
 * lettered reports, the log in the window and on disk, the MapInfo exports, and the shapefile of
 * snapped pieces with its computations file. Most tests share one zone lying along the middle of
 * one segment.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xunit;

namespace SnapZones.Tests
{
	// one test for each job of the program, run through the main window
	public class JobTests
	{
		/// <summary>
		/// The zone runs 0.00001 degrees of longitude west of the segment, about a metre, which is
		/// within the default 10 m snap distance. It covers latitudes 30.005 to 30.015 of the
		/// segment's 30 to 30.02.
		/// </summary>
		private static readonly string[][] oneZone = new string[][] { Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy", "10A", "-89.00001 30.005,-89.00001 30.015" ) };
		/// <summary>
		/// The empty second value gives the segment no parent; RuleTests fills it to build a parent
		/// chain.
		/// </summary>
		private static readonly string[][] oneSegment = new string[][] { Shapes.Segment( "LAJF-0001", "", "-89 30,-89 30.02" ) };

		[Fact]
		public void WindowRunSnapsAZoneOntoItsSegmentAndReportsTheLength()
		{
			string directory = Shapes.Folder( oneZone, oneSegment );
			SnapForm form = new SnapForm();
			form.Show();
			// These asserts pin the state built by SnapForm's constructor before anything is
			// typed.
			Assert.Equal( "", form.directoryTextBox.Text );
			Assert.Equal( 10m, form.maxSnapDistanceMeters.Value );
			Assert.Equal( "Process NOO zones", form.procNOOZonesCheckBox.Text );
			Assert.Equal( "NOO zones count toward length totals", form.nooZonesAddLengthCheckBox.Text );
			Assert.True( form.outputTextBox.ReadOnly && form.outputTextBox.Multiline );

			form.directoryTextBox.Text = directory;
			// PerformClick runs runButton_Click synchronously, so every output file exists when it
			// returns.
			form.runButton.PerformClick();

			// the zone's ends are projected onto the segment, 0.01 degrees of latitude apart
			double meters = 0.01 * Shapes.METERSPERDEGREELAT;
			// With no NOO zone in the folder, all four reports are expected to give the same
			// totals.
			foreach( string letter in new string[] { "A", "B", "C", "D" } )
			{
				string report = Shapes.Output( directory, "snapping_report_*_" + letter + ".txt" );
				Assert.StartsWith( "This file has the results when 'Process NOO zones' = ", report );
				// The snapped piece lies on the segment at x = -89 between the projected ends, so
				// its length is 0.01 degrees of latitude.
				Assert.Contains( "Segment oiling lengths using MAX OILING\nsegName\tsnappedLength (m)\tsnappedLength (m) rounded\nLAJF-0001\t" + meters.ToString( "0.000" ) + "\t", report );
				// The zone's date of 2010-10-01 is after the stage III start that RuleTests
				// checks, so it counts in the stage-III-only total.
				Assert.Contains( "snappedZones miles using MOST-RECENT OILING STAGE III ONLY: " + Shapes.Miles( meters ), report );
				// The state comes from the segment name's first two letters and the habitat from
				// ESI type 10A. Compare 3A giving Beach and 1A giving Other in RuleTests.
				Assert.Contains( "LA\tMarsh\tHeavy\t" + Shapes.Miles( meters ), report );
				Assert.Contains( "LAJF\tHeavy\t" + Shapes.Miles( meters ), report );
				Assert.Contains( "LAJF\t" + Shapes.Miles( meters ) + "\t", report );
			}
		}

		[Fact]
		public void RunLogsEachStepToTheWindowAndTheLogFile()
		{
			// Z1 is the shared fixture, Z2 has an unknown category and is excluded, and
			// LAJF-0009-Z1 names a segment that is not in the folder.
			string[][] zones = new string[][] { oneZone[0], Shapes.Zone( "LAJF-0001-Z2", "2010-10-01", "LAJF-0001", "Bogus", "10A", "-89 30,-89 30.01" ), Shapes.Zone( "LAJF-0009-Z1", "2010-10-01", "LAJF-0009", "Light", "10A", "-88 30,-88 30.01" ) };
			string directory = Shapes.Folder( zones, oneSegment );
			// Line ends are normalised so the box text can be compared exactly with the log file,
			// which uses "\n".
			string box = Shapes.Run( directory ).outputTextBox.Text.Replace( "\r\n", "\n" );

			Assert.Equal( Shapes.Output( directory, "*_log.txt" ), box );
			// The counts trace the fixture: 3 zones read, Bogus dropped leaving 2, and one
			// two-point segment. The pass 1 progress line begins at 0 and the pass 2 line at 1.
			foreach( string line in new string[] { "Run started at ", "3 zones were read", "Oiling categories of zones that were EXCLUDED: \n    Bogus\nZones remaining after category exclusion: 2", "1 segments were read", "some sample zones:\n    LAJF-0001-Z1,", "Duplicated 0 child zones to parents", "splitDistance in Meters: 5000", "pass 1 (insert snap points) 0 of 2 (2 segment points, 2 zone points)", "pass 2 (add oiled pieces to total) zone 1 of 2", "Run finished at " } )
			{
				Assert.Contains( line, box );
			}
			// the zone on a segment that was not read adds its ZoneLen of 100 m
			Assert.Contains( "zonesWithoutSegments in miles: " + Shapes.Miles( 100 ), box );
		}

		[Fact]
		public void RunExportsTheZonesAndTheSnappedPiecesToMapInfo()
		{
			string directory = Shapes.Folder( oneZone, oneSegment );
			Shapes.Run( directory );

			// The oiled-zones export keeps the zone as read, at -89.00001.
			Assert.Contains( "\"LAJF-0001-Z1\" 0 \"oiled-zones\" \"User's map\" POLYLINE \"-1\" 0 \"\" 0 ONLY 0\nBLACK 1 BLACK WHITE { \n{ FROM -89.00001 30.005 } \n{ TO -89.00001 30.015 } \n}", Shapes.Output( directory, "oiled-zones_*.MIE" ) );
			// The report A magic-pot export holds the snapped piece at -89, named by its segment,
			// sub-geometry index and point index, the same three values as the shapefile fields in
			// the next test.
			Assert.Contains( "\"LAJF-0001,0,1\" 0 \"magic-pot\" \"User's map\" POLYLINE \"-1\" 0 \"\" 0 ONLY 0\nBLACK 1 BLACK WHITE { { FROM -89 30.005 } { TO -89 30.015 } }", Shapes.Output( directory, "magic-pot_*_A.MIE" ) );
		}

		[Fact]
		public void RunExportsTheSnappedPiecesAsAShapefileWithTheirComputations()
		{
			string directory = Shapes.Folder( oneZone, oneSegment );
			Shapes.Run( directory );

			double meters = 0.01 * Shapes.METERSPERDEGREELAT;
			// Shapes.Read gives one dictionary per feature, keyed by field name.
			List<Dictionary<string, string>> pieces = Shapes.Read( Directory.GetFiles( directory, "OiledLineSegments_*_A.shp" )[0] );
			Assert.Single( pieces );
			// With a single zone, the most-recent and max fields agree. Dates are written as
			// yyyymmdd, and the stage III fields are filled because 2010-10-01 falls in stage III.
			Assert.Equal( "LAJF-0001 0 1 Heavy Heavy 20101001 LAJF-0001-Z1 Heavy Heavy 20101001 LAJF-0001-Z1", String.Join( " ", pieces[0]["segment"], pieces[0]["subgeo_ind"], pieces[0]["point_ind"], pieces[0]["mr_oiling"], pieces[0]["mr_oiling3"], pieces[0]["mr_date"], pieces[0]["mr_zone"], pieces[0]["max_oiling"], pieces[0]["max_oil3"], pieces[0]["max_date"], pieces[0]["max_zone"] ) );
			Assert.Equal( meters, Double.Parse( pieces[0]["length_m"] ), 5 );

			string[] computations = Shapes.Output( directory, "OiledLineSegments_*_A_computations.txt" ).Split( '\n' );
			Assert.StartsWith( "(-89, 30.005) to (-89, 30.015) = ", computations[0] );
			Assert.Equal( meters, Double.Parse( computations[2].Replace( "Total length = ", "" ).Replace( " meters", "" ) ), 6 );
			Assert.Equal( meters / Shapes.MILESTOMETERS, Double.Parse( computations[3].Replace( "Total length = ", "" ).Replace( " miles", "" ) ), 9 );
		}

		[Fact]
		public void RunRefusesAFolderThatIsNotLaidOutForIt()
		{
			string noSegments = Shapes.Folder( oneZone, oneSegment );
			Directory.Delete( Path.Combine( noSegments, "segments_current" ), true );
			string noZones = Shapes.Folder( oneZone, oneSegment );
			Directory.Delete( Path.Combine( noZones, "zones_current" ), true );
			string twoZoneFiles = Shapes.Folder( oneZone, oneSegment );
			// Only the .shp is copied, which is enough to make two matches for *.shp in
			// zones_current.
			File.Copy( Directory.GetFiles( Path.Combine( twoZoneFiles, "zones_current" ), "zones.shp" )[0], Path.Combine( twoZoneFiles, "zones_current", "more.shp" ) );

			// Each broken folder gets its own error text in the window.
			Assert.Contains( "'segments_current' was not found as a sub-directory of directory " + noSegments, Shapes.Run( noSegments ).outputTextBox.Text );
			Assert.Contains( "'zones_current' was not found as a sub-directory of directory " + noZones, Shapes.Run( noZones ).outputTextBox.Text );
			Assert.Contains( "Did not find exactly one *.shp file in the zones_current directory.", Shapes.Run( twoZoneFiles ).outputTextBox.Text );
			// The refusal is written to the log file as well as the window.
			Assert.Contains( "Did not find exactly one *.shp file in the zones_current directory.", Shapes.Output( twoZoneFiles, "*_log.txt" ) );
			foreach( string letter in new string[] { "A", "B", "C", "D" } )
			{
				// Even a refused run writes all four reports, each holding just two newline
				// characters, so Split gives three parts.
				Assert.Equal( 3, Shapes.Output( noSegments, "snapping_report_*_" + letter + ".txt" ).Split( '\n' ).Length );
			}
		}
	}
}
