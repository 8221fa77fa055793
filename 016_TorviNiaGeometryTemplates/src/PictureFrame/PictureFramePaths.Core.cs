using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PictureFrameParameterResolver;

namespace TorviNia.Geometry.Templates.PictureFrame
{
    public static partial class PictureFramePaths
    {
        static string Ph(string k) => PictureFrameParameterResolver.Phrase(k);

        /// <summary>
        /// The members as axis-aligned boxes in frame coordinates (x across, y up the photo, z
        /// from the front face back), each at its installed place. The frame is its solid zones
        /// (front lip, photo pocket, back rail, rear lip, rails) with the nut slots and screw holes
        /// cut out; the photo stack and the back sit in the middle of their clearances, resting on
        /// their bottom stops. dev "lo"/"hi" takes the measured photo at its lower or upper size.
        /// </summary>
        internal static PictureFrameBodies Bodies(PictureFrameModel model, string? dev = null)
        {
            ArgumentNullException.ThrowIfNull(model);
            var m = model.Dims!;
            var rr = model.References!;

            // Photo: the measured one when it is used and complete, else the design photo.
            bool pmKnown = rr.Pm.Use && rr.Pm.Ok && rr.Pm["w"] != null && rr.Pm["h"] != null && rr.Pm["t"] != null;
            double sg = dev == "lo" ? -1 : dev == "hi" ? 1 : 0;
            var ph = pmKnown
                ? new PictureFramePathPhoto(rr.Pm["w"]!.Value + sg * rr.Pm.Dev, rr.Pm["h"]!.Value + sg * rr.Pm.Dev, rr.Pm["t"]!.Value + sg * rr.Pm.Dev, "pm", rr.Pm.Dev)
                : new PictureFramePathPhoto(m.W, m.H, m.T, "design", 0);

            // The stack (sheet in front, photo behind) is centred in the pocket depth.
            bool svKnown = rr.Sv.Use && rr.Sv.Ok && rr.Sv["w"] != null && rr.Sv["h"] != null && rr.Sv["t"] != null;
            double svT = svKnown ? rr.Sv["t"]!.Value : 0;
            double z0 = m.ZP0 + (m.Sd - ph.T - svT) / 2;
            var sheet = new List<PictureFrameBox>();
            if (svKnown)
                sheet.Add(Bx(Ph("obj.sheet"), -rr.Sv["w"]!.Value / 2, rr.Sv["w"]!.Value / 2, m.YP0, m.YP0 + rr.Sv["h"]!.Value, z0, z0 + svT));
            var photo = new List<PictureFrameBox> { Bx(Ph("obj.photo"), -ph.W / 2, ph.W / 2, m.YP0, m.YP0 + ph.H, z0 + svT, z0 + svT + ph.T) };

            // Frame zones; the stops under the pocket and the rail are where the members come to rest.
            double yb = -m.Ho / 2, yt = m.Ho / 2, xo = m.Wo / 2;
            var win = m.Win;
            var frame = new List<PictureFrameBox>
            {
                Bx(Ph("obj.lipL"), -xo, win.X0, yb, yt, 0, m.ZP0),
                Bx(Ph("obj.lipR"), win.X1, xo, yb, yt, 0, m.ZP0),
                Bx(Ph("obj.lipB"), win.X0, win.X1, yb, win.Y0, 0, m.ZP0),
                Bx(Ph("obj.lipT"), win.X0, win.X1, win.Y1, yt, 0, m.ZP0),
                Bx(Ph("obj.pocketL"), -xo, -m.Sw / 2, yb, yt, m.ZP0, m.ZC0),
                Bx(Ph("obj.pocketR"), m.Sw / 2, xo, yb, yt, m.ZP0, m.ZC0),
                Bx(Ph("obj.pocketStop"), -m.Sw / 2, m.Sw / 2, yb, m.YP0, m.ZP0, m.ZC0) with { Stop = true },
                Bx(Ph("obj.railL"), -xo, -m.Cw / 2, yb, yt, m.ZC0, m.ZR0),
                Bx(Ph("obj.railR"), m.Cw / 2, xo, yb, yt, m.ZC0, m.ZR0),
                Bx(Ph("obj.railStop"), -m.Cw / 2, m.Cw / 2, yb, m.YC0, m.ZC0, m.ZR0) with { Stop = true },
                Bx(Ph("obj.rearL"), -xo, -m.Rw / 2, yb, yt, m.ZR0, m.D),
                Bx(Ph("obj.rearR"), m.Rw / 2, xo, yb, yt, m.ZR0, m.D),
                Bx(Ph("obj.rearB"), -m.Rw / 2, m.Rw / 2, yb, m.YR0, m.ZR0, m.D),
                Bx(Ph("obj.ribL"), -xo, -m.Xr0, yb, yt, m.D, m.ZW),
                Bx(Ph("obj.ribR"), m.Xr0, xo, yb, yt, m.D, m.ZW),
            };
            var cuts = new List<PictureFrameBox>();
            foreach (int s in new[] { 1, -1 })
            {
                cuts.Add(Bx("", s * m.Xs - m.Nw / 2, s * m.Xs + m.Nw / 2, m.Yn - m.Nh / 2, m.Yn + m.Nh / 2, m.ZN0, m.ZW + 1));
                cuts.Add(Bx("", s * m.Xs - m.Hd / 2, s * m.Xs + m.Hd / 2, m.YHb, yt + 1, m.Zs - m.Hd / 2, m.Zs + m.Hd / 2));
            }
            foreach (var cut in cuts)
                frame = frame.SelectMany(b => BoxSub(b, cut)).ToList();
            var fx = model.Fixture;
            if (fx?.Blob is { } bl)
                frame.Add(Bx(Ph("obj.blob"), bl.Item1, bl.Item2, bl.Item3, bl.Item4, bl.Item5, bl.Item6));
            var encl = new List<PictureFrameBox>();
            if (fx?.Enclosure is { } en)
                encl.Add(Bx(Ph("obj.encl"), en.Item1, en.Item2, en.Item3, en.Item4, en.Item5, en.Item6));

            // Back and its push rib, centred in the rail depth, resting on the rail stop.
            double zb = m.ZC0 + m.Ca / 2;
            var back = new List<PictureFrameBox>
            {
                Bx(Ph("obj.back"), -m.Bw / 2, m.Bw / 2, m.YC0, m.YC0 + m.Bh, zb, zb + m.Tb),
                Bx(Ph("obj.backRib"), -m.Gw / 2, m.Gw / 2, m.Gy, m.Gy + m.Gh, zb + m.Tb, zb + m.Tb + m.Gd),
            };

            // Keep: the bar seats on the frame top; the two tongue steps close the entry.
            var tg = m.Tongue;
            var keep = new List<PictureFrameBox>
            {
                Bx(Ph("obj.keepBar"), -xo, xo, yt, m.YKt, 0, m.ZW) with { Seat = true },
                Bx(Ph("obj.tongueA"), -tg.A.X, tg.A.X, tg.Y0, tg.Y1, tg.A.Z0, tg.A.Z1),
                Bx(Ph("obj.tongueB"), -tg.B.X, tg.B.X, tg.Y0, tg.Y1, tg.B.Z0, tg.B.Z1),
            };

            // Nuts centred on the screw axis; without known sizes a nut 0.3 under the slot is shown.
            var hw = rr.Hw;
            bool nutKnown = hw.Use && hw.Ok && hw["nA"] != null && hw["nE"] != null && hw["nM"] != null;
            double nA = nutKnown ? hw["nA"]!.Value : m.Nw - 0.3, nM = nutKnown ? hw["nM"]!.Value : m.Nh - 0.3;
            double nE = nutKnown ? hw["nE"]!.Value : nA * 2 / Math.Sqrt(3);
            var nut = new List<PictureFrameBox>
            {
                Bx(Ph("obj.nutR"), m.Xs - nA / 2, m.Xs + nA / 2, m.Yn - nM / 2, m.Yn + nM / 2, m.Zs - nE / 2, m.Zs + nE / 2),
                Bx(Ph("obj.nutL"), -m.Xs - nA / 2, -m.Xs + nA / 2, m.Yn - nM / 2, m.Yn + nM / 2, m.Zs - nE / 2, m.Zs + nE / 2),
            };

            var wall = new List<PictureFrameBox>();
            if (!m.Desk && rr.Wall)
                wall.Add(Bx(Ph("obj.wall"), -xo - 100, xo + 100, yb - 100, yt + 100, m.ZW, m.ZW + 60) with { Stop = true });

            return new PictureFrameBodies
            {
                Frame = frame, Photo = photo, Sheet = sheet, Back = back, Keep = keep, Nut = nut, Ph = ph,
                Base = m.Desk ? BaseBoxes(m) : new(), Wall = wall, Enclosure = encl,
            };
        }

        /// <summary>
        /// The assembly path: one step per window of <see cref="Sequence"/> (besides prep and end),
        /// each a straight movement of some members against the ones already in place, with the
        /// screws, the wall screws and the photo's corners checked on their own.
        /// </summary>
        static PictureFramePath Core(PictureFrameModel model, string? dev = null)
        {
            ArgumentNullException.ThrowIfNull(model);
            var m = model.Dims!;
            var rr = model.References!;
            var b = Bodies(model, dev);
            string use = m.Desk ? "desk" : "wall";
            var steps = new Dictionary<string, PictureFrameStep>(StringComparer.Ordinal);
            var photoStack = b.Photo.Concat(b.Sheet).ToList();
            // The whole frame moves as one for the mount; the keep's seat flag only names its seat on the frame.
            var assembly = b.Frame.Concat(b.Nut).Concat(photoStack).Concat(b.Back).Concat(b.Keep.Select(k => k with { Seat = false })).ToList();
            var fixNut = b.Frame.Concat(b.Enclosure).ToList();
            var fixPhoto = fixNut.Concat(b.Nut).ToList();
            var fixBack = fixPhoto.Concat(photoStack).ToList();
            var fixKeep = fixBack.Concat(b.Back).ToList();

            // Notes on the members' sources.
            var photoNotes = new List<PictureFrameNote>();
            if (!rr.Pm.Use) photoNotes.Add(new PictureFrameNote("off", Ph("note.pmOff")));
            else if (b.Ph.Src != "pm") photoNotes.Add(new PictureFrameNote("unk", Ph("note.pmUnk")));
            if (rr.Sv.Use && b.Sheet.Count == 0) photoNotes.Add(new PictureFrameNote("unk", Ph("note.svUnk")));
            var hw = rr.Hw;
            var nutNotes = new List<PictureFrameNote>();
            bool nutChecked = false;
            if (!hw.Use) nutNotes.Add(new PictureFrameNote("off", Ph("note.nutOff")));
            else if (!(hw.Ok && hw["nA"] != null && hw["nE"] != null && hw["nM"] != null)) nutNotes.Add(new PictureFrameNote("unk", Ph("note.nutUnk")));
            else nutChecked = true;

            double nutLift = m.ZW + X - b.Nut.Min(n => n.Z0);
            Pair("nutIn", "nutOut", 2, b.Nut, fixNut, nutLift, nutChecked, nutNotes);
            double photoLift = m.Ho / 2 + X - m.YP0;
            Pair("photoIn", "photoOut", 1, photoStack, fixPhoto, photoLift, true, photoNotes, CornerEv(m, b.Ph));
            Pair("backIn", "backOut", 1, b.Back, fixBack, m.Ho / 2 + X - m.YC0, true, new());
            Pair("keepIn", "keepOut", 1, b.Keep, fixKeep, m.Ho / 2 + X - m.Tongue.Y0, true, new());

            var (sEv, sNotes, topScrew) = ScrewEv(model);
            double screwLift = topScrew ?? X;
            Add("screwIn", 1, b.Keep.Select(k => k.N), Array.Empty<string>(), screwLift, 0, sEv, sNotes);
            Add("screwOut", 1, b.Keep.Select(k => k.N), Array.Empty<string>(), 0, screwLift, sEv.Select(Copy).ToList(), sNotes.ToList());

            if (m.Desk)
            {
                double lift = Math.Max(m.YTopF, m.YTopR) - m.YS0 + X;
                var ev = StepRun(assembly, b.Base.Concat(b.Enclosure).ToList(), 1, lift, 0);
                Add("mountIn", 1, assembly.Select(x => x.N), b.Base.Select(x => x.N), lift, 0, ev, new());
                Add("mountOut", 1, assembly.Select(x => x.N), b.Base.Select(x => x.N), 0, lift, ev.Select(Copy).ToList(), new());
            }
            else
            {
                foreach (var k in new[] { "wallTo", "wallOff" })
                {
                    var (wEv, wNotes, w, top) = WallEv(model, k);
                    double reach = w.State == "ok" ? top : X;
                    if (b.Wall.Count > 0)
                        wEv.AddRange(StepRun(assembly, b.Wall, 2, -reach, 0).Select(Flip));
                    else wNotes.Add(new PictureFrameNote("off", Ph("note.wallOff")));
                    Add(k, 2, assembly.Select(x => x.N), b.Wall.Select(x => x.N), k == "wallTo" ? reach : 0, k == "wallTo" ? 0 : reach, wEv, wNotes);
                }
                foreach (var k in new[] { "wallDown", "wallUp" })
                {
                    var (wEv, wNotes, w, _) = WallEv(model, k);
                    double yb = w.State == "ok" ? m.Ky - w.Yf : -m.Lk;
                    Add(k, 1, assembly.Select(x => x.N), b.Wall.Select(x => x.N), k == "wallDown" ? yb : 0, k == "wallDown" ? 0 : yb, wEv, wNotes);
                }
            }

            // In use: every member against what holds it, at rest.
            var useEv = new List<PictureFrameEvent>();
            useEv.AddRange(AtRest(b.Nut, fixNut));
            useEv.AddRange(AtRest(photoStack, fixPhoto));
            useEv.AddRange(AtRest(b.Back, fixBack));
            useEv.AddRange(AtRest(b.Keep, fixKeep));
            useEv.AddRange(AtRest(assembly, m.Desk ? b.Base : b.Wall));
            var useNotes = m.Desk ? new List<PictureFrameNote>() : new List<PictureFrameNote> { new("info", Ph("note.wallInPlace"), true) };
            Add("use", null, assembly.Select(x => x.N), (m.Desk ? b.Base : b.Wall).Select(x => x.N), 0, 0, useEv, useNotes);

            // Guards: with the keep in place, can the photo or the back still be drawn out upwards?
            var guards = new List<PictureFrameGuard>();
            foreach (var (name, movers) in new[] { (Ph("obj.photo"), photoStack), (Ph("obj.back"), b.Back) })
            {
                var ev = StepRun(movers, b.Keep, 1, 0, m.YKt + m.Ho + X).Where(x => x.Lo >= -E).ToList();
                guards.Add(new PictureFrameGuard(name, ev.Count > 0, ev.Select(x => x.B).Distinct().ToList(), ev.Count > 0 ? ev.Min(x => x.Lo) : null));
            }

            return new PictureFramePath { Steps = steps, Seq = Sequence(use), Guard = guards, Use = use, Photo = b.Ph };

            void Pair(string kIn, string kOut, int ax, List<PictureFrameBox> movers, List<PictureFrameBox> fixedBoxes, double lift, bool check,
                List<PictureFrameNote> notes, List<PictureFrameEvent>? extra = null)
            {
                var ev = check ? StepRun(movers, fixedBoxes, ax, lift, 0) : new List<PictureFrameEvent>();
                if (check && extra != null) ev.AddRange(extra);
                Add(kIn, ax, movers.Select(x => x.N), fixedBoxes.Select(x => x.N), lift, 0, ev, notes);
                if (Sequence(use).Any(q => q.K == kOut))
                    Add(kOut, ax, movers.Select(x => x.N), fixedBoxes.Select(x => x.N), 0, lift, ev.Select(Copy).ToList(), notes.ToList());
            }

            void Add(string k, int? ax, IEnumerable<string> movers, IEnumerable<string> fixedNames, double sa, double sb,
                List<PictureFrameEvent> ev, List<PictureFrameNote> notes)
            {
                if (!Sequence(use).Any(q => q.K == k)) return;
                steps[k] = new PictureFrameStep
                {
                    K = k, Ax = ax, SA = sa, SB = sb,
                    Movers = movers.Distinct().ToList(), Fixed = fixedNames.Distinct().ToList(),
                    Ev = ev, Notes = notes
                };
            }
        }

        static PictureFrameEvent Copy(PictureFrameEvent e) => e with { };

        /// <summary>Mover displacement −s read as the fixed box's displacement s.</summary>
        static PictureFrameEvent Flip(PictureFrameEvent e) => e with
        {
            Lo = -e.Hi, Hi = -e.Lo,
            Rlo = e.Rhi.HasValue ? -e.Rhi.Value : null, Rhi = e.Rlo.HasValue ? -e.Rlo.Value : null,
            Tlo = e.Thi, Thi = e.Tlo
        };

        /// <summary>
        /// Static relations of installed members: an overlap with zero strictly inside its
        /// interval is a hit that lasts (Rlo..Rhi around 0); boxes that only meet are a touch,
        /// expected against a stop or at a seat.
        /// </summary>
        static List<PictureFrameEvent> AtRest(IReadOnlyList<PictureFrameBox> movers, IReadOnlyList<PictureFrameBox> fixedBoxes)
        {
            var outs = new List<PictureFrameEvent>();
            foreach (var a in movers)
                foreach (var bm in fixedBoxes)
                {
                    if (ReferenceEquals(a, bm)) continue;
                    var iv = IvPair(a, bm, 1);
                    if (iv is not { } v || v.Lo > E || v.Hi < -E) continue;
                    if (v.Kind == "hit" && v.Lo < -E && v.Hi > E)
                        outs.Add(new PictureFrameEvent { Kind = "hit", A = a.N, B = bm.N, Lo = 0, Hi = 0, Rlo = v.Lo, Rhi = v.Hi });
                    else
                    {
                        bool exp = bm.Exp || a.Exp || bm.Stop || a.Seat;
                        outs.Add(new PictureFrameEvent
                        {
                            Kind = "touch", A = a.N, B = a.Seat && !bm.Stop ? PictureFrameParameterResolver.Phrase("obj.keepSeat") : bm.N,
                            Lo = 0, Hi = 0, Exp = exp, Stop = bm.Stop
                        });
                    }
                }
            return outs;
        }
    }
}
