/*
 * Produces a list of block placements and camera views for a showcase world; it only works out
 * coordinates and places nothing itself. Make copies the incoming block codes into a Builder. Its
 * Build lays out, in order: centred rows of sample bays, a backdrop, a corridor between two banks
 * of rooms, and a last board for codes no bay claimed. Every bay draws at x = 0 through the shared
 * Fill, Set and Decor helpers, and Row then slides that bay's steps and views sideways into place.
 * Of and Use record which codes were shown, and the codes left unrecorded come back as Unplaced.
 * Steps are appended in drawing order, and several rely on later steps overwriting earlier ones,
 * such as air carved out of a room shell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VsRtx.Scene;

/// <summary>
/// Where every selectable showcase block stands, and where to look at it.
/// </summary>
internal static class ShowcaseBuildersLayout
{
	/// <summary>
	/// Code used to carve empty space; Build and Room fill with it to hollow out the corridor, the
	/// rooms and their doorways.
	/// </summary>
	internal const string Air = "air";

	/// <summary>
	/// Each call builds a fresh Builder, so the bay counter and the set of shown codes start over
	/// every time.
	/// </summary>
	internal static Plan Make(IEnumerable<string> creative) => new Builder(creative).Build();

	/// <summary>
	/// Fill covers an inclusive box, Block a single cell, and Decor one face of a single cell.
	/// </summary>
	internal enum Kind
	{
		Fill,
		Block,
		Decor
	}

	/// <summary>
	/// One placement. A Fill box runs from (X, Y, Z) to (X2, Y2, Z2) inclusive, low corner first;
	/// Block and Decor repeat the same cell in both corners. Face is a space except on Decor steps,
	/// where it holds the face the decor covers.
	/// </summary>
	internal readonly record struct Step(
		Kind Kind,
		string Code,
		int X,
		int Y,
		int Z,
		int X2,
		int Y2,
		int Z2,
		char Face);

	/// <summary>
	/// A named camera position. Yaw and Pitch are radians as LookAt computes them. Key is a bay
	/// number, with suffixes such as "b" for the reverse view or ".1" for a sub-view.
	/// </summary>
	internal sealed record View(
		string Key,
		string Name,
		double X,
		double Y,
		double Z,
		double Yaw,
		double Pitch);

	/// <summary>
	/// Steps and Views are the builder's own lists. Unplaced holds the creative codes that no bay
	/// claimed, in input order.
	/// </summary>
	internal sealed record Plan(
		List<Step> Steps,
		List<View> Views,
		List<string> Unplaced);

	/// <summary>
	/// Single-use layout state: the bay counter, the used set and the step list all grow during
	/// Build, so Build runs once per instance.
	/// </summary>
	private sealed class Builder
	{
		private const string Frame = "game:plaster-plain";
		private const string Ground = "game:rock-andesite";
		private const string Dark = "game:rock-basalt";
		private const string Water = "game:water-still-7";
		/// <summary>
		/// Space left between neighbouring bays in a row, and the spacing of the corridor ceiling
		/// lights.
		/// </summary>
		private const int Gap = 8;
		/// <summary>
		/// Northmost air row of the corridor. The corridor runs from z = 40 to 42 between shell
		/// walls at 39 and 43, and the two banks of rooms share those walls.
		/// </summary>
		private const int Corridor = 40;
		/// <summary>
		/// Fit uses this as half the vertical viewing angle in radians; Aspect widens it for the
		/// horizontal.
		/// </summary>
		private const double HalfFov = 0.6108652381980153;
		private const double Aspect = 16.0 / 9.0;

		/// <summary>
		/// Order fixes the row order in Stones, with the first finish on top.
		/// </summary>
		private static readonly string[] Finishes =
			{ "polished", "honed", "splitface" };
		private static readonly string[] Shades =
			{ "pale", "medium", "deep" };
		private static readonly string[] Trims =
			{ "goldleaf", "brassedge", "chrometrim", "copperinlay" };
		/// <summary>
		/// Floors under the clear coat patches, one per patch from west to east; FloorFilms marks
		/// them shown through Use.
		/// </summary>
		private static readonly string[] CoatOn =
			{ "game:planks-oak-ud", "venetianplaster-ocra", "stone-verde-honed" };
		private static readonly string[] WetOn =
			{ "game:rock-granite", "game:planks-oak-ud", "stone-travertine-polished" };
		private static readonly string[] FrostOn =
			{ "crystalglass", "tintedglass-skyblue-pale", "tintedglass-amber-pale" };

		private readonly List<string> creative;
		/// <summary>
		/// Codes drawn somewhere; the comparison is ordinal, so codes that differ only in case stay
		/// distinct.
		/// </summary>
		private readonly HashSet<string> used = new(StringComparer.Ordinal);
		private readonly List<Step> steps = [];
		private readonly List<View> views = [];
		/// <summary>
		/// Last bay number handed out by NextBay; it starts at 0, so the first key is "1".
		/// </summary>
		private int bay;
		/// <summary>
		/// Height of the room whose stage is running; Build sets it just before each stage, and
		/// Motes reads it to put lights in the roof.
		/// </summary>
		private int roomHeight;

		/// <summary>
		/// Copies the input once, so a lazy sequence is enumerated only here and every later filter
		/// sees the same order.
		/// </summary>
		internal Builder(IEnumerable<string> creative) =>
			this.creative = [.. creative];

		/// <summary>
		/// Draws in a fixed order: bay rows, then the studio backdrop, then the corridor and rooms,
		/// then the leftovers. Bay numbers follow the order in which views are made, so moving a
		/// row or stage renumbers every view key after it.
		/// </summary>
		internal Plan Build()
		{
			// --- The room -------------------------------------------------
			Fill(Ground, -112, -1, -202, 112, -1, 76);

			// Rows stand at z = -14, -46, -78, -108, -140 and -172. A row given a floor code gets
			// a floor reaching 15 blocks either side of its z.
			Row(-14, Frame,
				(x, z) => Glazed(x, z,
					"Tinted glass blocks: colours across, pale, medium and deep down",
					Tinted("tintedglass", c => c)),
				(x, z) => Glazed(x, z,
					"Tinted glass slabs, standing: half the thickness",
					Tinted("tintedglassslab", Upright)),
				(x, z) => Glazed(x, z,
					"Tinted glass panes",
					Tinted("tintedglasspane", Pane)));

			Row(-46, Frame,
				(x, z) => Glazed(x, z,
					"Frosted, satin, crystal and smoked glass blocks",
					ClearGlass("", c => c)),
				(x, z) => Glazed(x, z,
					"Frosted, satin, crystal and smoked glass slabs, standing",
					ClearGlass("slab", Upright)),
				(x, z) => Glazed(x, z,
					"Frosted, satin, crystal and smoked glass panes",
					ClearGlass("pane", Pane)),
				(x, z) => Glazed(x, z, "Leaded and patterned glass, blocks and panes", [
					Of("leadedglass"),
					Of("leadedpane").ConvertAll(Pane),
					Of("patternedglass"),
					Of("patternedpane").ConvertAll(Pane)]),
				(x, z) => Glazed(x, z,
					"Alabaster, milk glass and opal, blocks and panes; onyx panels, glass brick", [
					Of("alabaster").Concat(Of("alabasterpane").ConvertAll(Pane)).ToList(),
					Of("milkglass").Concat(Of("milkpane").ConvertAll(Pane)).ToList(),
					Of("opalglass").Concat(Of("opalpane").ConvertAll(Pane)).ToList(),
					Of("onyxpanel").Concat(Of("glassbrick")).ToList()]));

			Row(-78, Frame,
				Crystals,
				(x, z) => Boxed(x, z, 3, "Mirrors: silver, bronze, gold",
					[Of("mirrorglass")]),
				Trimmed,
				FloorFilms,
				Gels);

			// Rows with a null floor keep the Ground fill laid at the start.
			Row(-108, null,
				Glassware,
				Optics,
				MistAndSteam,
				Dust);

			Row(-140, null,
				(x, z) => Boxed(x, z, 3,
					"Marble: Carrara, Nero Marquina, verde and rosso; polished, honed, split face",
					Stones("carrara", "neromarquina", "verde", "rosso")),
				(x, z) => Boxed(x, z, 3,
					"Onyx, black galaxy and travertine; polished, honed, split face",
					Stones("onyx", "blackgalaxy", "travertine")),
				(x, z) => Boxed(x, z, 2,
					"Glazed brick, ceramic tile and terrazzo",
					[Of("glazedbrick"), Of("ceramictile").Concat(Of("terrazzo")).ToList()]),
				(x, z) => Boxed(x, z, 3, "Venetian plaster, lacquer and smalti",
					[Of("venetianplaster").Concat(Of("lacquer")).ToList(), Of("smalti")]));

			// The total width of this row also sets the width of the studio backdrop behind it.
			int metalRowWidth = Row(-172, null,
				(x, z) => Boxed(x, z, 2,
					"Gold, rose gold and brass in six finishes: mirror, polished, brushed, hammered, satin, cast",
					[Metal("gold"), Metal("rosegold"), Metal("brass")]),
				(x, z) => Boxed(x, z, 2,
					"Copper and bronze; copper weathering",
					[Metal("copper"), Metal("bronze"), Of("weatheredcopper")]),
				(x, z) => Boxed(x, z, 2, "Silver, platinum and chrome",
					[Metal("silver"), Metal("platinum"), Metal("chrome")]),
				(x, z) => Boxed(x, z, 2, "Steel, black iron and titanium",
					[Metal("steel"), Metal("blackiron"), Metal("titanium")]),
				(x, z) => Boxed(x, z, 2, "Metal patterns and screens",
					[Of("metalpattern"), Of("metalscreen")]));

			// --- The studio rig: surfaces, spaces, materials -------------
			Studio(-172, metalRowWidth);

			(int, int, int, string, Action<int, int, int>)[] lights =
			[
				(27, 18, 13, Frame, LightBlocks), (37, 18, 9, Frame, Whites),
				(27, 18, 13, Dark, Neon), (25, 18, 10, Dark, Glyphs),
				(23, 18, 9, Dark, Grout), (27, 18, 8, Dark, GlowGlass),
				(31, 18, 8, Frame, LedTape)
			];

			(int, int, int, string, Action<int, int, int>)[] materials =
			[
				(27, 18, 9, Frame, GelLights), (29, 22, 9, Frame, Lamps),
				(29, 18, 7, Frame, Fixtures), (38, 26, 9, Dark, Cornell),
				(27, 22, 10, Dark, Fire), (31, 24, 8, Dark, Motes)
			];

			// East end of the corridor. It starts at x = -112, and each light room takes its width
			// plus two for shells. With the widths listed: 197 + 14 = 211, so corridorEndX = 99.
			int corridorEndX = -112 + lights.Sum(r => r.Item1 + 2);
			// Corridor shell from y = -1 to 4 and z = 39 to 43, then air inside it. Its walls at z
			// = 39 and 43 are also the shells of the rooms on either side.
			Fill(Frame, -111, -1, 39, corridorEndX, 4, 43);
			Fill(Air, -111, 0, Corridor, corridorEndX, 3, 42);

			// Ceiling lights every Gap blocks in the roof layer y = 4, starting at x = -106.
			for (int x = -106; x < corridorEndX; x += Gap)
				Set("lightwhite-2700k-glow", x, 4, 41);

			int x0 = -110;
			foreach (var (w, d, h, shell, stage) in lights)
			{
				// z0 = 39 - d puts the room's south shell on z = 39, the corridor wall, so the
				// south door opens into the corridor.
				Room(x0, 39 - d, w, d, h, shell, doorSouth: true);
				// Must be set before stage runs, because Motes reads it.
				roomHeight = h;
				stage(x0, 39 - d, d);
				// Two blocks between interiors leave room for two touching one-block shells. For
				// example, the first room's interior spans -110..-84 with its shell at -83, and
				// the next interior starts at -81.
				x0 += w + 2;
			}

			x0 = -110;
			foreach (var (w, d, h, shell, stage) in materials)
			{
				// z0 = 44 puts the north shell on z = 43, the corridor's south wall, which is
				// where the north door is cut.
				Room(x0, 44, w, d, h, shell, doorSouth: false);
				roomHeight = h;
				stage(x0, 44, d);
				x0 += w + 2;
			}

			// --- Anything not drawn in a bay yet -------------------------

			var rest = creative.Where(c => !used.Contains(c)).ToList();

			// Leftovers go on a board at (-8, 10) in rows of 16 one-block cells. This board does
			// not pass through Row, so it keeps these coordinates.
			if (rest.Count > 0)
			{
				var leftoverRows = rest.Chunk(16).Select(c => c.ToList()).ToList();
				Boxed(-8, 10, 1, "Not in a bay yet", leftoverRows);
			}

			// rest doubles as the Unplaced list, so codes shown only on the leftover board are
			// still reported.
			return new Plan(steps, views, rest);
		}

		// --- Bays ------------------------------------------------------------

		/// <summary>
		/// The metal blocks of one metal, in every finish.
		/// </summary>
		private List<string> Metal(string metal) =>
			Of("metalblock", c => Part(c, 1) == metal);

		/// <summary>
		/// Rows are finishes and columns are kinds: kinds carrara and verde give rows polished,
		/// honed and splitface of two cells each. Use marks each built code shown whether or not it
		/// is among the creative codes.
		/// </summary>
		private List<List<string>> Stones(params string[] kinds) =>
			Finishes.Select(f => kinds.Select(k => Use($"stone-{k}-{f}")).ToList()).ToList();

		/// <summary>
		/// Rows are pale, medium and deep, chosen by the third dash part; colours keep their
		/// creative order within each row.
		/// </summary>
		private List<List<string>> Tinted(string stem, Func<string, string> form)
		{
			var all = Of(stem);
			return Shades.Select(s => all.Where(c => Part(c, 2) == s).Select(form).ToList()).ToList();
		}

		/// <summary>
		/// Three rows for one form suffix ("" for blocks, "slab" or "pane"): frosted, then satin,
		/// then crystal and smoked sharing the third row. Every code passes through turn.
		/// </summary>
		private List<List<string>> ClearGlass(string form, Func<string, string> turn) => new()
		{
			Of("frostedglass" + form).ConvertAll(c => turn(c)),
			Of("satinglass" + form).ConvertAll(c => turn(c)),
			Of("crystalglass" + form).Concat(Of("smokedglass" + form)).ToList().ConvertAll(c => turn(c))
		};

		/// <summary>
		/// A glass wall drawn with Panel in two-block cells and viewed from both sides. It returns
		/// the width so Row can space the next bay.
		/// </summary>
		private int Glazed(int x, int z, string name, List<List<string>> rows)
		{
			int n = NextBay();
			var (_, w, h) = Panel(x, z, 2, rows);
			BoardViews(n, name, x, z, w, h);
			return w;
		}

		/// <summary>
		/// Crystals get a striped backdrop three blocks behind the panel: five layers alternating
		/// Frame and Dark, one block wider than the panel on each side. The single front view is
		/// fitted to h + 2 so the backdrop is included.
		/// </summary>
		private int Crystals(int x, int z)
		{
			int n = NextBay();
			var (_, w, h) = Panel(x, z, 2, [Of("crystal")]);
			for (int layer = 0; layer < 5; layer++)
				Fill(layer % 2 == 0 ? Frame : Dark, x - 1, layer, z - 3, x + w, layer, z - 3);
			double back = Fit(w, h + 2);
			LookAt(Key(n), "The crystal series, by index: quartz, crown, flint, sapphire, zirconia, diamond",
				x + w / 2.0, 2, z + 1 + back, x + w / 2.0, 1.8, z + 1);
			return w;
		}

		/// <summary>
		/// Backdrop behind the metal row. It has a wall 15 blocks north of z striped in two-layer
		/// bands, a solid Frame wall directly behind that, and two-row floor stripes in between.
		/// For example, width 100 gives a = -56 and b = 56.
		/// </summary>
		private void Studio(int z, int width)
		{
			int a = -width / 2 - 6, b = width / 2 + 6;
			for (int layer = 0; layer < 16; layer++)
				Fill(layer / 2 % 2 == 0 ? Frame : Dark, a, layer, z - 15, b, layer, z - 15);
			Fill(Frame, a, 0, z - 15 - 1, b, 15, z - 15 - 1);
			for (int row = 1; row < 15; row++)
			{
				// Floor rows 1-2 are Dark, 3-4 Frame, and so on, overwriting the ground layer at y
				// = -1.
				Fill((row - 1) / 2 % 2 == 0 ? Dark : Frame, a, -1, z - row, b, -1, z - row);
			}
		}

		/// <summary>
		/// Like Glazed, but on a framed Board with a cell size s chosen by the caller.
		/// </summary>
		private int Boxed(int x, int z, int s, string name, List<List<string>> rows)
		{
			int n = NextBay();
			var (_, w, h) = Board(x, z, s, rows);
			BoardViews(n, name, x, z, w, h);
			return w;
		}

		/// <summary>
		/// The top row is Nero Marquina and the bottom Carrara, each as wide as the trim list;
		/// every cell then gets its trim as decor on both faces.
		/// </summary>
		private int Trimmed(int x, int z)
		{
			int n = NextBay();
			var trims = Trims.SelectMany(t => Of(t)).ToList();
			var (rects, w, h) = Board(x, z, 2, new()
			{
				trims.Select(_ => "stone-neromarquina-honed").ToList(),
				trims.Select(_ => "stone-carrara-honed").ToList()
			});
			// Board returns twice as many rects as there are trims, top row first, so i %
			// trims.Count gives the same trim to the cells above and below. With four trims, i = 5
			// takes trims[1].
			for (int i = 0; i < rects.Count; i++)
			{
				// Unsided strips the side suffix so Decor can add the side its face needs.
				string inlay = Unsided(trims[i % trims.Count]);
				for (int a = 0; a < 2; a++)
					for (int b = 0; b < 2; b++)
					{
						Decor(inlay, rects[i].X + a, rects[i].Y + b, z, 's');
						Decor(inlay, rects[i].X + a, rects[i].Y + b, z, 'n');
					}
			}
			BoardViews(n, "Gold leaf, brass edge, chrome trim and copper inlay", x, z, w, h);
			return w;
		}

		/// <summary>
		/// Two strips of floor patches in the ground layer: clear coat over CoatOn behind z, and
		/// wet film over WetOn in front. Of(...)[0] needs at least one sample of each film.
		/// </summary>
		private int FloorFilms(int x, int z)
		{
			int n = NextBay();
			// The third item is the first z of the strip: z - 4 to z - 1 for the coat, z + 1 to z
			// + 4 for the film.
			foreach (var (causing, support, stripZ) in new[]{
				(Unsided(Of("clearcoat")[0]), CoatOn, z - 4),
				(Unsided(Of("wetfilm")[0]), WetOn, z + 1)})
				for (int a = 0; a < support.Length; a++)
				{
					// Patches are 4 by 4 at a five-block pitch, so three of them span x to x + 13,
					// which is the 14 returned.
					int wx = x + 5 * a;
					Fill(Use(support[a]), wx, -1, stripZ, wx + 3, -1, stripZ + 3);
					// u < 2 covers only the two west columns of each patch, leaving the two east
					// columns bare.
					for (int u = 0; u < 2; u++)
						for (int v = 0; v < 4; v++)
							Decor(causing, wx + u, -1, stripZ + v, 'u');
				}
			LookAt(Key(n), "Clear coat (back row) and wet film (front) on floors, over the left half",
				x + 7, 3.5, z + 10, x + 7, 0, z + 0.5);
			LookAt(Key(n) + "b", "Clear coat and wet film, looking towards the sun",
				x + 7, 3.5, z - 9, x + 7, 0, z + 0.5);
			return 14;
		}

		/// <summary>
		/// Gel cells are crystal glass in rows of eight, followed by a row of the three FrostOn
		/// glasses.
		/// </summary>
		private int Gels(int x, int z)
		{
			int n = NextBay();
			var gels = Of("lightgel");
			string causing = Unsided(Of("frostfilm")[0]);
			var rows = new List<List<string>>();
			rows.AddRange(gels.Chunk(8).Select(c => c.Select(_ => Use("crystalglass")).ToList()));
			rows.Add(FrostOn.Select(Use).ToList());
			var (rects, w, h) = Panel(x, z, 2, rows);
			// Panel yields rects in the order the rows were built, so the first gels.Count rects
			// are the gel cells and index i matches gels[i]. A gel covers its whole 2 by 2 cell;
			// frost film covers only column r = 0, the west half.
			for (int i = 0; i < rects.Count; i++)
			{
				bool sided = i < gels.Count;
				for (int r = 0; r < (sided ? 2 : 1); r++)
					for (int c = 0; c < 2; c++)
						Decor(sided ? Unsided(gels[i]) : causing,
							rects[i].X + r, rects[i].Y + c, z, 's');
			}
			BoardViews(n, "Light gels on crystal glass; frost film over the left half of crystal and tinted glass",
				x, z, w, h);
			return w;
		}

		private int Glassware(int x, int z)
		{
			const string name = "Glassware: decanter and glass spheres; one, two and three goblets and tumblers";
			return Table(x, z, name, [.. Of("decanter"), .. Of("glasssphere")],
				[.. Of("goblet"), .. Of("tumbler")]);
		}

		private int Optics(int x, int z)
		{
			const string name = "Chrome spheres and aquarium; prism and lens";
			return Table(x, z, name, [.. Of("chromesphere"), .. Of("aquarium")],
				[.. Of("prismstand"), .. Of("lensstand")]);
		}

		/// <summary>
		/// A nine-wide, three-deep counter at ground level. Back items are spread across x + 1 to x
		/// + 7 and front items are centred. The method always returns 9.
		/// </summary>
		private int Table(int x, int z, string name, List<string> back, List<string> front)
		{
			int n = NextBay();
			Fill(Frame, x, 0, z - 1, x + 9 - 1, 0, z + 1);
			for (int i = 0; i < back.Count; i++)
				Set(back[i], x + 1 + i * 6 / Math.Max(1, back.Count - 1), 1, z - 1);
			// Two or fewer front items sit four apart; more sit side by side. first centres the
			// run: two items give (9 - 5) / 2 = 2, so x + 2 and x + 6; one item lands at x + 4.
			int step = front.Count > 2 ? 1 : 4;
			int first = (9 - ((front.Count - 1) * step + 1)) / 2;
			for (int i = 0; i < front.Count; i++)
				Set(front[i], x + first + step * i, 1, z + 1);
			// x + 4.5 is the counter's centre line and serves as both camera and target x.
			double centreX = x + 4.5;
			LookAt(Key(n), name, centreX, 2.9, z + 6.5, centreX, 1.2, z + 0.5);
			LookAt(Key(n) + "b", name + ", from behind", centreX, 2.9, z - 5.5, centreX, 1.2, z + 0.5);
			return 9;
		}

		/// <summary>
		/// Emitter i sits i + 1 blocks down under i blocks of water: i = 0 at y = -1 in the open, i
		/// = 1 at y = -2 under water at -1, and i = 2 at -3 under water at -2..-1.
		/// </summary>
		private int MistAndSteam(int x, int z)
		{
			int n = NextBay();
			var mist = Of("mistemitter");
			for (int i = 0; i < mist.Count; i++)
			{
				int wx = x + 4 * i;
				Fill(mist[i], wx, -1 - i, z - 1, wx + 2, -1 - i, z + 1);
				if (i > 0)
					Fill(Water, wx, -i, z - 1, wx + 2, -1, z + 1);
			}
			// A 3 by 4 by 3 glass tank whose centre column is then overwritten with water, with
			// the bubble column beneath that core; at least one bubblecolumn sample is needed.
			Fill(Use("tintedglass-skyblue-pale"), x + 13, 0, z - 1, x + 15, 3, z + 1);
			Fill(Water, x + 14, 0, z, x + 14, 3, z);
			Set(Of("bubblecolumn")[0], x + 14, -1, z);
			var steams = Of("steamvent");
			for (int i = 0; i < steams.Count; i++)
				Set(steams[i], x + 18 + 3 * i, 0, z);
			// Fit(23, 5) sizes both cameras for the whole 23-wide bay.
			double back = Fit(23, 5);
			LookAt(Key(n), "Mist at the surface, under one block of water and two; a bubble column; steam vents",
				x + 11.5, 3.5, z + 0.5 + back, x + 11.5, 0.5, z + 0.5);
			LookAt(Key(n) + "b", "Mist, bubbles and steam, from behind",
				x + 11.5, 3.5, z + 0.5 - back, x + 11.5, 0.5, z + 0.5);
			return 23;
		}

		/// <summary>
		/// Needs at least two dustmotes samples: the first on an open floor patch at y = -1, the
		/// second at y = -2 under a layer of planks.
		/// </summary>
		private int Dust(int x, int z)
		{
			int n = NextBay();
			Fill(Dark, x, 0, z - 3, x + 9 - 1, 4, z - 3);
			var motes = Of("dustmotes");
			Fill(motes[0], x, -1, z - 1, x + 2, -1, z + 1);
			Fill(motes[1], x + 6, -2, z - 1, x + 8, -2, z + 1);
			Fill("game:planks-oak-ud", x + 6, -1, z - 1, x + 8, -1, z + 1);
			double back = Fit(9, 5);
			LookAt(Key(n), "Dust motes, from a floor of their own and from under planks",
				x + 4.5, 2.5, z + 0.5 + back, x + 4.5, 1.5, z - 1);
			return 9;
		}

		// --- Rooms -----------------------------------------------------------

		private void Room(int x0, int z0, int w, int d, int h, string shell, bool doorSouth)
		{
			// A shell box one block larger than the interior on every side, with floor at y = -1
			// and roof at y = h, then air inside. The air must come second because it overwrites
			// the shell.
			Fill(shell, x0 - 1, -1, z0 - 1, x0 + w, h, z0 + d);
			Fill(Air, x0, 0, z0, x0 + w - 1, h - 1, z0 + d - 1);
			// The door is one wide and two tall in the middle of the wall: x0 = -110 and w = 27
			// give dx = -97.
			int dx = x0 + w / 2;
			int dz = doorSouth ? z0 + d : z0 - 1;
			Fill(Air, dx, 0, dz, dx, 1, dz);
			// A 3 by 3 screen of shell stands inside the door, with one air row between it and the
			// doorway wall.
			int screenZ = doorSouth ? z0 + d - 2 : z0 + 1;
			Fill(shell, dx - 1, 0, screenZ, dx + 1, 2, screenZ);
		}

		/// <summary>
		/// Camera at z0 + d, looking straight back along z towards z0 at target height ty; it uses
		/// up the next bay number.
		/// </summary>
		private void NorthView(string name, double x, double y, int z0, double d, double ty)
			=> LookAt(Key(NextBay()), name, x, y, z0 + d, x, ty, z0);

		/// <summary>
		/// Mirror of NorthView: the camera sits at z1 + 1 - d and looks towards z1 + 1, the face
		/// just beyond wall z1.
		/// </summary>
		private void SouthView(string name, double x, double y, int z1, double d, double ty)
			=> LookAt(Key(NextBay()), name, x, y, z1 + 1 - d, x, ty, z1 + 1);

		/// <summary>
		/// Shelves at y = 4 and 8. The first eight light blocks sit on the upper shelf and the rest
		/// on the lower, three apart in both cases. The primaries stand on the floor six apart.
		/// </summary>
		private void LightBlocks(int x0, int z0, int d)
		{
			var blocks = Of("lightblock");
			var primaries = Of("lightprimary");
			Fill(Frame, x0, 8, z0, x0 + 26, 8, z0);
			Fill(Frame, x0, 4, z0, x0 + 26, 4, z0);
			for (int i = 0; i < blocks.Count; i++)
				Set(blocks[i], x0 + 2 + 3 * (i % 8), i < 8 ? 9 : 5, z0);
			for (int i = 0; i < primaries.Count; i++)
				Set(primaries[i], x0 + 4 + 6 * i, 0, z0);
			NorthView("Light blocks in sixteen colours; the Rec.2020 primaries below",
				x0 + 13.5, 5.2, z0, 12.5, 5.2);
		}

		private void Whites(int x0, int z0, int d)
		{
			var whites = Of("lightwhite");
			for (int i = 0; i < whites.Count; i++)
			{
				// A three-deep, nine-high divider stands at each multiple of 6 after the first,
				// with each light centred between dividers at x0 + 3 + 6i.
				if (i > 0)
					Fill(Frame, x0 + 6 * i, 0, z0, x0 + 6 * i, 8, z0 + 2);
				Set(whites[i], x0 + 3 + 6 * i, 0, z0);
			}
			NorthView("White light, 1900, 2700, 3500, 5000, 6500 and 9000 K",
				x0 + 18.5, 3.5, z0, 15, 3);
		}

		private void Neon(int x0, int z0, int d)
		{
			var tubes = Of("neontube");
			// One row per shape (the second dash part) in first-seen order, stepping down two
			// blocks from y = 11. Swap turns tubes ending -up-t0 to -south-t0.
			string[] shapes = tubes.Select(c => Part(c, 1)).Distinct().ToArray();
			for (int row = 0; row < shapes.Length; row++)
			{
				var these = tubes.Where(c => Part(c, 1) == shapes[row]).ToList();
				for (int i = 0; i < these.Count; i++)
					Set(Swap(these[i], "-up-t0", "-south-t0"), x0 + 2 + 2 * i, 11 - 2 * row, z0);
			}
			var dead = Of("failingneon");
			for (int i = 0; i < dead.Count; i++)
				Set(dead[i], x0 + 9 + 4 * i, 1, z0);
			NorthView("Neon tubes: twelve colours; straight, bend, U, ring, arc; failing neon",
				x0 + 13.5, 6.5, z0, 11.5, 6.5);
		}

		private void Glyphs(int x0, int z0, int d)
		{
			Fill(Dark, x0, 0, z0, x0 + 24, 8, z0);
			var glyphs = Of("glyphtile");
			// Tiles start at x0 + 2 and decals at x0 + 16, sharing row heights from y = 7 down.
			// Decals go on the south face of the dark wall at z0.
			string[] shapes = glyphs.Select(c => Part(c, 1)).Distinct().ToArray();
			for (int row = 0; row < shapes.Length; row++)
			{
				var these = glyphs.Where(c => Part(c, 1) == shapes[row]).ToList();
				for (int i = 0; i < these.Count; i++)
					Set(these[i], x0 + 2 + 2 * i, 7 - 2 * row, z0);
			}
			var decals = Of("glyphdecal");
			string[] designs = decals.Select(c => Part(c, 1)).Distinct().ToArray();
			for (int row = 0; row < designs.Length; row++)
			{
				var these = decals.Where(c => Part(c, 1) == designs[row]).ToList();
				for (int i = 0; i < these.Count; i++)
					Decor(Unsided(these[i]), x0 + 16 + 2 * i, 7 - 2 * row, z0, 's');
			}
			NorthView("Glyph tiles and glyph decals", x0 + 12.5, 4.5, z0 + 1, 10, 4.5);
		}

		private void Grout(int x0, int z0, int d)
		{
			Fill(Dark, x0, 0, z0, x0 + 22, 7, z0);
			var glow = Of("glowgrout");
			// Glow grout and lava glass are 2 by 2 patches set into the dark wall; temporal
			// crystals stand on the floor four rows in front of it.
			for (int i = 0; i < glow.Count; i++)
				Fill(glow[i], x0 + 3 + 3 * i, 4, z0, x0 + 4 + 3 * i, 5, z0);
			var lava = Of("lavaglass");
			for (int i = 0; i < lava.Count; i++)
				Fill(lava[i], x0 + 6 + 5 * i, 1, z0, x0 + 7 + 5 * i, 2, z0);
			var crystals = Of("temporalcrystal");
			for (int i = 0; i < crystals.Count; i++)
				Set(crystals[i], x0 + 7 + 4 * i, 0, z0 + 4);
			NorthView("Glowing grout, lava glass and temporal crystals",
				x0 + 11.5, 3.2, z0 + 1, 10, 2.8);
		}

		private void GlowGlass(int x0, int z0, int d)
		{
			Fill(Dark, x0, 0, z0, x0 + 26, 6, z0);
			var glows = Of("glowglass");
			var panes = Of("glowpane");
			for (int i = 0; i < glows.Count; i++)
				Fill(glows[i], x0 + 1 + 2 * i, 4, z0, x0 + 2 + 2 * i, 5, z0);
			for (int i = 0; i < panes.Count; i++)
				Fill(Pane(panes[i]), x0 + 1 + 2 * i, 1, z0, x0 + 2 + 2 * i, 2, z0);
			NorthView("Glowing glass, blocks above and panes below",
				x0 + 13.5, 3.5, z0 + 1, 11, 3.5);
		}

		private void LedTape(int x0, int z0, int d)
		{
			var tape = Of("ledtape");
			// One column per colour, two apart. Each tape is decor on the room's shell wall at z0
			// - 1, face 's', so its code ends in -north.
			string[] colours = tape.Select(c => Part(c, 1)).Distinct().ToArray();
			for (int col = 0; col < colours.Length; col++)
				foreach (var t in tape.Where(t => Part(t, 1) == colours[col]))
				{
					// Bright strips above, soft strips below, against the back wall.
					int y = Part(t, 2) == "bright" ? 4 : 1;
					Decor(Unsided(t), x0 + 2 + 2 * col, y, z0 - 1, 's');
					Decor(Unsided(t), x0 + 2 + 2 * col, y + 1, z0 - 1, 's');
				}
			NorthView("LED tape: fourteen colours, bright above, soft below",
				x0 + 15.5, 3.2, z0, 12.5, 3.2);
		}

		private void GelLights(int x0, int z0, int d)
		{
			// wz is the last interior row, the wall opposite this room's north door. Light blocks
			// placed later replace cells of this wall.
			int wz = z0 + d - 1;
			Fill(Frame, x0, 0, wz, x0 + 26, 8, wz);
			var gels = Of("lightgel");
			for (int i = 0; i < gels.Count; i++)
			{
				// Lights run east to west, eight per row: i = 0 at x0 + 24 and i = 7 at x0 + 3.
				// The first eight sit at y = 5 and the rest at y = 1.
				int x = x0 + 26 - 2 - 3 * (i % 8);
				int y = i < 8 ? 5 : 1;
				Set(Use("lightwhite-5000k-bright"), x, y, wz);
				// The gel is decor on the light block's own 'n' face, so its code ends -south.
				Decor(Unsided(gels[i]), x, y, wz, 'n');
			}
			SouthView("Light gels over white light blocks", x0 + 13.5, 3.5, wz - 1, 11, 3.5);
		}

		private void Lamps(int x0, int z0, int d)
		{
			int wz = z0 + d - 1;
			var upright = Of("orblamp").Concat(Of("tintedlantern")).ToList();
			var hung = new List<string>();
			hung.AddRange(Of("leadedshadelamp"));
			hung.AddRange(Of("candlebulb"));
			hung.AddRange(Of("candelabra").ConvertAll(c => Swap(c, "-north", "-south")));
			hung.AddRange(Of("gaslight", c => Part(c, 1) == "standing"));
			hung.AddRange(Of("uplighter"));
			hung.AddRange(Of("louvredspotlight"));
			// Upright lamps stand one row off the wall, three apart from x0 + 26 westwards; hung
			// lamps stand five rows further out, starting at x0 + 25.
			PlinthRow(upright, x0 + 28 - 2, 3, wz - 1);
			PlinthRow(hung, x0 + 28 - 3, 3, wz - 6);
			SouthView("Lamps and lanterns", x0 + 14.5, 3.8, wz, 17, 1.6);
		}

		/// <summary>
		/// Each item stands on a Ground plinth at y = 0, stepping west from eastX by step.
		/// </summary>
		private void PlinthRow(List<string> items, int eastX, int step, int z)
		{
			for (int i = 0; i < items.Count; i++)
			{
				Set(Ground, eastX - step * i, 0, z);
				Set(items[i], eastX - step * i, 1, z);
			}
		}

		private void Fixtures(int x0, int z0, int d)
		{
			int wz = z0 + d - 1;
			var walls = new List<string>();
			walls.AddRange(Of("candlesconce"));
			walls.AddRange(Of("gaslightwall"));
			walls.AddRange(Of("milkglasssconce"));
			// Wall lights are eight apart on the far wall, turned from -north to -south. Pendants
			// and hanging lights hang at y = 6, three and six rows out.
			for (int i = 0; i < walls.Count; i++)
				Set(Swap(walls[i], "-north", "-south"), x0 + 28 - 6 - 8 * i, 3, wz);
			var pendants = Of("glasspendant");
			for (int i = 0; i < pendants.Count; i++)
				Set(Swap(pendants[i], "-up", "-down"), x0 + 28 - 4 - 4 * i, 6, wz - 3);
			var hanging = new List<string>();
			hanging.AddRange(Of("gaslight", c => Part(c, 1) == "hanging"));
			hanging.AddRange(Of("chandelier"));
			hanging.AddRange(Of("mirrorball"));
			for (int i = 0; i < hanging.Count; i++)
				Set(hanging[i], x0 + 28 - 6 - 8 * i, 6, wz - 6);
			// Downlights go in y = 7, the roof layer of this seven-high room; at least one
			// recesseddownlight sample is needed.
			string down = Swap(Of("recesseddownlight")[0], "-up", "-down");
			int[] at = { 10, 14, 18 };
			for (int i = 0; i < at.Length; i++)
				Set(down, x0 + 28 - at[i], 7, wz - 1);
			SouthView("Wall and ceiling lights", x0 + 14.5, 3.2, wz, 15, 3.6);
			// Key(bay) is the number SouthView just took, so this view must come right after it to
			// become that view's ".1".
			LookAt(Key(bay) + ".1", "Wall lights: candle sconce, gaslight, milk-glass sconce",
				x0 + 14.5, 3.5, wz - 6, x0 + 14.5, 3.3, wz + 1);
		}

		private void Cornell(int x0, int z0, int d)
		{
			int wz = z0 + d - 1;
			var cornellLights = Of("cornelllight");
			// Marks every cornellwall sample shown; the list itself is not needed because the
			// three colours are named below.
			Of("cornellwall");
			string white = Use("cornellwall-white");
			string red = Use("cornellwall-red");
			string green = Use("cornellwall-green");
			string tall = Use("chromesphere-large");
			string small = Use("glasssphere-large");
			// The overview takes one bay number and each box gets a sub-key from it: with four
			// lights, keys n.1 to n.4.
			int overview = NextBay();
			LookAt(Key(overview), "Four Cornell boxes: the light at glow, soft, bright and flood",
				x0 + 19, 3.5, wz - 20, x0 + 19, 3.5, wz + 1);
			for (int i = 0; i < cornellLights.Count; i++)
			{
				// Boxes run east to west, nine apart and seven wide: with four lights, i = 0
				// starts at x0 + 29 and i = 3 at x0 + 2.
				int x = x0 + 2 + 9 * (cornellLights.Count - 1 - i);
				Fill(white, x, 0, wz - 5, x + 6, 0, wz);
				Fill(white, x, 6, wz - 5, x + 6, 6, wz);
				Fill(white, x, 0, wz, x + 6, 6, wz);
				// Red fills the east side and green the west, drawn after the white floor, ceiling
				// and back so they overwrite the shared edge blocks.
				Fill(red, x + 6, 0, wz - 5, x + 6, 6, wz);
				Fill(green, x, 0, wz - 5, x, 6, wz);
				Set(cornellLights[i], x + 3, 6, wz - 3);
				Set(tall, x + 4, 1, wz - 2);
				Set(small, x + 2, 1, wz - 4);
				LookAt(Key(overview) + "." + Key(i + 1), "Cornell box, light '" + Part(cornellLights[i], 1) + "'",
					x + 3.5, 3.5, wz - 11.5, x + 3.5, 3.5, wz);
			}
		}

		private void Fire(int x0, int z0, int d)
		{
			int wz = z0 + d - 1;
			var braziers = Of("brazier");
			// Braziers stand two rows off the wall, four apart from x0 + 23 westwards; the floor
			// effects stand five rows further out, five apart.
			for (int i = 0; i < braziers.Count; i++)
				Set(braziers[i], x0 + 26 - 3 - 4 * i, 0, wz - 2);
			var floor = new List<string>();
			floor.AddRange(Of("emberbed"));
			floor.AddRange(Of("sparkfountain"));
			floor.AddRange(Of("incenseburner"));
			floor.AddRange(Of("temporalmotes"));
			for (int i = 0; i < floor.Count; i++)
				Set(floor[i], x0 + 26 - 5 - 5 * i, 0, wz - 7);
			SouthView("Fire: braziers, ember bed, spark fountain, incense, temporal motes",
				x0 + 13.5, 3.8, wz, 16, 1.5);
		}

		private void Motes(int x0, int z0, int d)
		{
			int wz = z0 + d - 1;
			var motes = Of("motes");
			string[] colours = motes.Select(c => Part(c, 1)).Distinct().ToArray();
			for (int col = 0; col < colours.Length; col++)
			{
				// One column per colour, four apart from x0 + 27 westwards. The "top" variant sits
				// in the floor layer near the wall; any other variant sits a layer deeper, five
				// rows further out.
				int x = x0 + 30 - 3 - 4 * col;
				foreach (var m in motes.Where(m => Part(m, 1) == colours[col]))
				{
					bool top = Part(m, 2) == "top";
					Set(m, x, top ? -1 : -2, top ? wz - 2 : wz - 7);
				}
			}
			// Lights go into the roof layer at y = roomHeight, above the deeper row.
			foreach (int px in new[] { 7, 15, 23 })
				Set("lightwhite-9000k-glow", x0 + px, roomHeight, wz - 6);
			SouthView("Motes in seven colours, from the floor (back) and from under it (front)",
				x0 + 15.5, 3.0, wz, 19, 1.0);
		}

		// --- Shared ----------------------------------------------------------

		private (List<(int X, int Y)> Rects, int W, int H) Board(int x0, int z, int s, List<List<string>> rows)
		{
			// A Frame wall with a one-block border around and between cells of size s. For
			// example, 3 rows of up to 4 cells at s = 2 give w = 13 and h = 10, with rows at y =
			// 7, 4 and 1. rows must hold at least one list, because Max throws on an empty
			// sequence.
			int cols = rows.Max(r => r.Count);
			int w = cols * (s + 1) + 1, h = rows.Count * (s + 1) + 1;
			Fill(Frame, x0, 0, z, x0 + w - 1, h - 1, z);
			var rects = new List<(int, int)>();
			for (int r = 0; r < rows.Count; r++)
			{
				int y = h - (r + 1) * (s + 1);
				// Short rows are centred in whole blocks: 3 of 4 cells at s = 2 shift by 3 / 2 = 1
				// block.
				int x = (cols - rows[r].Count) * (s + 1) / 2;
				for (int i = 0; i < rows[r].Count; i++)
				{
					int rx = x0 + 1 + x + i * (s + 1);
					Fill(rows[r][i], rx, y, z, rx + s - 1, y + s - 1, z);
					// Each rect is a cell's lowest, westmost block, listed row by row from the
					// top, which is the order callers index them in.
					rects.Add((rx, y));
				}
			}
			return (rects, w, h);
		}

		/// <summary>
		/// Cells touch with no frame. A single Frame row at y = 0 forms the base and cells start at
		/// y = 1: 3 rows at s = 2 give h = 7, with rows at y = 5, 3 and 1.
		/// </summary>
		private (List<(int X, int Y)> Rects, int W, int H) Panel(int x0, int z, int s, List<List<string>> rows)
		{
			int cols = rows.Max(r => r.Count);
			int w = cols * s, h = rows.Count * s + 1;
			Fill(Frame, x0, 0, z, x0 + w - 1, 0, z);
			var rects = new List<(int, int)>();
			for (int r = 0; r < rows.Count; r++)
			{
				int y = h - (r + 1) * s;
				int x = (cols - rows[r].Count) * s / 2;
				for (int i = 0; i < rows[r].Count; i++)
				{
					int rx = x0 + x + i * s;
					Fill(rows[r][i], rx, y, z, rx + s - 1, y + s - 1, z);
					rects.Add((rx, y));
				}
			}
			return (rects, w, h);
		}

		private void BoardViews(int n, string name, int x0, int z, int w, int h)
		{
			// The front camera backs off from z + 1, the face in front, and the rear camera from
			// z. Both aim at the centre, h / 2 high.
			double d = Fit(w, h);
			double cx = x0 + w / 2.0, cy = h / 2.0;
			LookAt(Key(n), name, cx, cy, z + 1 + d, cx, cy, z + 1);
			LookAt(Key(n) + "b", name + ", from behind", cx, cy, z - d, cx, cy, z);
		}

		/// <summary>
		/// Lays out a row of bays with a gap between each and centres the
		/// whole row on x = 0.
		/// </summary>
		private int Row(int z, string floor, params Func<int, int, int>[] bays)
		{
			// Each bay draws at x = 0 while Row records the steps and views it adds, then shifts
			// them. With widths 10 and 20: all = 38 and slide starts at -19, so the first bay
			// spans -19..-10 and the second starts at -1.
			int from = steps.Count;
			var drawn = new List<(int Starts, int Ends, int FromView, int ToView, int Width)>();

			foreach (var draw in bays)
			{
				int stepsFrom = steps.Count, viewsFrom = views.Count;
				int width = draw(0, z);
				drawn.Add((stepsFrom, steps.Count, viewsFrom, views.Count, width));
			}

			int all = drawn.Sum(r => r.Width) + Gap * (drawn.Count - 1);
			int slide = -all / 2;

			foreach (var (stepsFrom, stepsTo, viewsFrom, viewsTo, width) in drawn)
			{
				for (int i = stepsFrom; i < stepsTo; i++)
				{
					var s = steps[i];
					steps[i] = s with { X = s.X + slide, X2 = s.X2 + slide };
				}
				for (int i = viewsFrom; i < viewsTo; i++)
					views[i] = views[i] with { X = views[i].X + slide };
				slide += width + Gap;
			}

			// The floor is inserted before the row's own steps so the bays draw over it. It
			// reaches four blocks past the row at each end and 15 either side of z.
			if (floor != null)
				steps.Insert(from, new Step(Kind.Fill, floor, -all / 2 - 4, -1, z - 15, all / 2 + 4, -1, z + 15, ' '));

			// The total width is returned; Build passes the last row's width to Studio.
			return all;
		}

		private static double Fit(double w, double h)
		{
			// Distance back from a w by h face so that the face plus a one-block margin on each
			// side fits both the vertical view and the aspect-widened horizontal one, whichever
			// needs more. The result is rounded up to half a block, so 7.2 becomes 7.5.
			double back = Math.Max((h + 2) / (2 * Math.Tan(HalfFov)),
				(w + 2) / (2 * Math.Tan(HalfFov) * Aspect));
			return Math.Ceiling(2 * back) / 2;
		}

		private void LookAt(string key, string name, double x, double y, double z,
			double tx, double ty, double tz)
		{
			double dx = tx - x, dz = tz - z;
			// Yaw is atan2 of the x and z offsets, wrapped into 0..2π: a target straight along +z
			// gives 0, and along -z gives π, as for every board's front camera.
			double yaw = Math.Atan2(dx, dz);
			if (yaw < 0) yaw += 2 * Math.PI;
			// Pitch is π plus the downward angle to the target, so a camera level with its target
			// gets exactly π and one above it gets more.
			double pitch = Math.PI + Math.Atan2(y - ty, Math.Sqrt(dx * dx + dz * dz));
			views.Add(new View(key, name, x, y, z, yaw, pitch));
		}

		/// <summary>
		/// Each call uses up a number, so bays and room views are numbered in call order from 1.
		/// </summary>
		private int NextBay() => ++bay;
		private static string Key(int n) => n.ToString(CultureInfo.InvariantCulture);

		/// <summary>
		/// The bay's samples of a stem, in order, marking them used.
		/// </summary>
		private List<string> Of(string stem, Func<string, bool> where = null)
		{
			// Matches the first dash part exactly, so stem "glass" does not match "glassbrick"
			// codes. Results keep creative order and any duplicates.
			var list = creative
				.Where(c => Part(c, 0) == stem && (where == null || where(c)))
				.ToList();
			used.UnionWith(list);
			return list;
		}

		/// <summary>
		/// Marks a code shown even when it is not among the creative codes; such a code never
		/// appears in Unplaced.
		/// </summary>
		private string Use(string code) { used.Add(code); return code; }

		/// <summary>
		/// For example, Part("stone-verde-honed", 1) is "verde"; asking for a part that is not
		/// there gives an empty string.
		/// </summary>
		private static string Part(string code, int i)
		{
			var parts = code.Split('-');
			return i < parts.Length ? parts[i] : string.Empty;
		}

		/// <summary>
		/// Drops the last dash part, so "a-b-c" becomes "a-b"; the code must contain a dash.
		/// </summary>
		private static string Unsided(string code) => code[..code.LastIndexOf('-')];
		/// <summary>
		/// Only codes ending -down change, to -south; Pane likewise swaps -ew for -ns, and other
		/// codes pass through unchanged.
		/// </summary>
		private static string Upright(string code) => Swap(code, "-down", "-south");
		private static string Pane(string code) => Swap(code, "-ew", "-ns");

		/// <summary>
		/// The tail is compared ordinally and replaced only at the very end.
		/// </summary>
		private static string Swap(string code, string tail, string with) =>
			code.EndsWith(tail, StringComparison.Ordinal)
				? code[..^tail.Length] + with
				: code;

		/// <summary>
		/// Orders each pair of corners so the low corner comes first, letting callers give them
		/// either way round.
		/// </summary>
		private void Fill(string code, int x0, int y0, int z0, int x1, int y1, int z1)
			=> steps.Add(new Step(Kind.Fill, code, Math.Min(x0, x1), Math.Min(y0, y1),
				Math.Min(z0, z1), Math.Max(x0, x1), Math.Max(y0, y1), Math.Max(z0, z1), ' '));

		private void Set(string code, int x, int y, int z)
			=> steps.Add(new Step(Kind.Block, code, x, y, z, x, y, z, ' '));

		/// <param name="stem">Without the side, which comes from the face.</param>
		private void Decor(string stem, int x, int y, int z, char face)
			=> steps.Add(new Step(Kind.Decor, stem + "-" + Opposite(face), x, y, z, x, y, z, face));

		/// <summary>
		/// The side opposite the given face.
		/// </summary>
		private static string Opposite(char face) => face switch
		{
			'n' => "south", 's' => "north", 'e' => "west", 'w' => "east", 'u' => "down", _ => "up"
		};
	}
}
