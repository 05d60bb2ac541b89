using System;
using System.IO;

using Xunit;

namespace SnapZones.Tests
{
	// one test for each job of the program, run through the main window
	public class JobTests
	{
		private static readonly string[][] oneZone = new string[][] { Shapes.Zone( "LAJF-0001-Z1", "2010-10-01", "LAJF-0001", "Heavy", "10A", "-89.00001 30.005,-89.00001 30.015" ) };
		private static readonly string[][] oneSegment = new string[][] { Shapes.Segment( "LAJF-0001", "", "-89 30,-89 30.02" ) };

		[Fact]
		public void WindowRunSnapsAZoneOntoItsSegmentAndReportsTheLength()
		{
			string directory = Shapes.Folder( oneZone, oneSegment );
			SnapForm form = new SnapForm();
			form.Show();
			Assert.Equal( "", form.directoryTextBox.Text );
			Assert.Equal( 10m, form.maxSnapDistanceMeters.Value );
			Assert.Equal( "Process NOO zones", form.procNOOZonesCheckBox.Text );
			Assert.Equal( "NOO zones count toward length totals", form.nooZonesAddLengthCheckBox.Text );
			Assert.True( form.outputTextBox.ReadOnly && form.outputTextBox.Multiline );

			form.directoryTextBox.Text = directory;
			form.runButton.PerformClick();

			// the zone's ends are projected onto the segment, 0.01 degrees of latitude apart
			double meters = 0.01 * Shapes.METERSPERDEGREELAT;
			foreach( string letter in new string[] { "A", "B", "C", "D" } )
			{
				string report = Shapes.Output( directory, "_" + letter + ".txt" );
				Assert.StartsWith( "This file has the results when 'Process NOO zones' = ", report );
				Assert.Contains( "Segment oiling lengths using MAX OILING\r\nsegName\tsnappedLength (m)\tsnappedLength (m) rounded\r\nLAJF-0001\t" + meters.ToString( "0.000" ) + "\t", report );
				Assert.Contains( "snappedZones miles using MOST-RECENT OILING STAGE III ONLY: " + Shapes.Miles( meters ), report );
				Assert.Contains( "LA\tMarsh\tHeavy\t" + Shapes.Miles( meters ), report );
				Assert.Contains( "LAJF\tHeavy\t" + Shapes.Miles( meters ), report );
				Assert.Contains( "LAJF\t" + Shapes.Miles( meters ) + "\t", report );
			}
		}
	}
}
