/*
 * One test drives a session row through its whole use. It fills the twelve cells, alternates the
 * background colour, and selects and deselects its graphs. It then tints a swatch texture and sets
 * a row label. The cells are wired by private field name in the same order as the expected text
 * array, so cells[i] is compared with the i-th expected string.
 */
using UnityEngine;
using Xunit;

namespace AppTests
{
	public class SessionTableTests : SceneTest
	{
		[Fact]
		public void RowFillsItsCellsAndShowsItsGraphsWhileSelected()
		{
			CFlightDataStorage storage = Make<CFlightDataStorage>("FlightData");
			SessionGraph graph = Make<SessionGraph>("SessionGraph");
			SessionRow row = Make<SessionRow>("Row1");
			UILabel[] cells = new UILabel[12];
			string[] names = { "shotNum", "ballSpeedLabel", "clubSpeedLabel", "launchAngleLabel", "sideAngleLabel", "backSpinLabel",
				"sideSpinLabel", "offlineLabel", "carryLabel", "rollLabel", "totalLabel", "shotHandnessLabel" };
			// cells[i] is assigned inside the call so the array holds the very label wired into
			// the row.
			for (int i = 0; i < names.Length; i++) Wire(row, names[i], cells[i] = Make<UILabel>(names[i], row));
			row.parentGraph = graph;
			row.backgroundParent = new GameObject("Backgrounds");
			UISprite bgA = Make<UISprite>("A", row.backgroundParent.transform);
			UISprite bgB = Make<UISprite>("B", row.backgroundParent.transform);
			// One background starts inactive; the colour asserts below show it is recoloured too.
			bgB.gameObject.SetActive(false);
			row.evenRowColor = new Color(0.2f, 0.2f, 0.2f);
			row.oddRowColor = new Color(0.4f, 0.4f, 0.4f);
			SessionRowLabel swatch = Make<SessionRowLabel>("Swatch");
			UITexture swatchTexture = Make<UITexture>("SwatchTexture", swatch);
			Wire(swatch, "swatchObject", swatchTexture);
			Texture2D art = new Texture2D(2, 1);
			// The two pixels are opaque white and transparent white, so the tint check can show
			// RGB is replaced while alpha is kept.
			art.SetPixels32(new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 0) });
			swatchTexture.mainTexture = art;
			SetRowLabel rowLabel = Make<SetRowLabel>("RowLabel");
			rowLabel.rowLabel = Make<UILabel>("Text", rowLabel);
			PlayerLoop.Frame();

			TFlightData flight = Shot(201.9f, 12.7f, -12.9f);
			storage.AddFlight(flight);
			row.SetLabels(140.9f, 95.2f, 12.34f, -2.56f, 3000.7f, -400.9f, -12.9f, 201.9f, 12.7f, "1", true, 2, flight);
			// Whole numbers are truncated toward zero: 140.9 shows as 140, -400.9 as -400 and
			// -12.9 as -12. Angles keep one decimal: 12.34 shows as 12.3 and -2.56 as -2.6. The
			// total 213 is 201 + 12, the sum of the truncated carry and roll, not 214.6. true
			// gives L.
			Assert.Equal(new[] { "1", "140", "95", "12.3", "-2.6", "3000", "-400", "-12", "201", "12", "213", "L" },
				System.Array.ConvertAll(cells, c => c.text));
			Assert.Equal(row.evenRowColor, bgA.color);
			Assert.Equal(row.evenRowColor, bgB.color);
			// With false and index 3 the row expects R and the odd colour; 150.5 and 9.9 show as
			// 150, 9 and total 159.
			row.SetLabels(100, 90, 10, 1, 2000, 100, 3, 150.5f, 9.9f, "2", false, 3);
			Assert.Equal(new[] { "150", "9", "159", "R" }, new[] { cells[8].text, cells[9].text, cells[10].text, cells[11].text });
			Assert.Equal(row.oddRowColor, bgA.color);

			row.flightData = flight;
			row.SessionSelected();
			GameObject top = row.topGraph, side = row.sideGraph;
			Assert.True(top.activeInHierarchy && side.activeInHierarchy);
			Assert.Same(row, graph.selectedRow);
			Assert.Equal(1, top.transform.childCount);
			row.DeSelectrow();
			Assert.False(top.activeSelf || side.activeSelf);
			Assert.Null(graph.selectedRow);
			// Selecting again shows the existing graph objects rather than building new ones.
			row.SessionSelected();
			Assert.Same(top, row.topGraph);
			Assert.True(top.activeSelf && side.activeSelf);

			swatch.SetUpSwatchColor(new Color32(10, 20, 30, 255));
			Texture2D tinted = (Texture2D)swatchTexture.mainTexture;
			// Tinting swaps in a new texture, leaving the source art with its white pixel, as
			// checked below.
			Assert.NotSame(art, tinted);
			Color32[] px = tinted.GetPixels32();
			Assert.Equal(new byte[] { 10, 20, 30, 255, 10, 20, 30, 0 }, new[] { px[0].r, px[0].g, px[0].b, px[0].a, px[1].r, px[1].g, px[1].b, px[1].a });
			// Apply ran exactly once on the tinted texture.
			Assert.Equal(1, tinted.applyCount);
			Assert.Equal(255, art.GetPixels32()[0].r);

			rowLabel.SetLabel("Shot 3");
			Assert.Equal("Shot 3", rowLabel.rowLabel.text);
		}
	}
}
