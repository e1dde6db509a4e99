// The steel part of CoasterSupports: the truss that carries a steel chain lift, and the curve
// after it, on a coaster that otherwise stands on bents.
using UnityEngine;

namespace IxraTia
{
    public partial class CoasterSupports
    {
        /// <summary>
        /// A girder of two chords trussDepth apart hung under the track and braced panel by
        /// panel, carried on towers of two battered lattice legs. Its members come in steel, since
        /// the caller has set m_SteelBents.
        /// </summary>
        void GenerateTruss(int curve, CoasterMeshBuilder builder)
        {
            float start = m_Src.CurveStart(curve), length = m_Src.CurveLength(curve);
            // The top chord clears the envelope's floor, as a steel frame's crossbeam does.
            float hang = Mathf.Max(LedgerTop, EnvelopeBelow) + k_BracketGap;
            int panels = Mathf.Max(1, Mathf.RoundToInt(length / trussPanel));
            var tops = new Vector3[panels + 1];
            var bottoms = new Vector3[panels + 1];
            var clear = new bool[panels + 1];
            builder.Submesh = BentSlot;
            for (int i = 0; i <= panels; i++)
            {
                var frame = m_Src.FrameAt(start + length * i / panels);
                tops[i] = frame.position - frame.up * hang;
                bottoms[i] = tops[i] - frame.up * trussDepth;
                // Like a bent's ledger, the girder needs 12 mm of air under it.
                clear[i] = bottoms[i].y - GroundAt(bottoms[i]) >= ledgerOverhang;
                if (!clear[i]) continue;
                // A seat up to the track's underside, then the panel's upright.
                AddBeam(builder, tops[i], frame.position - frame.up * LedgerTop, postSize, postSize, frame.forward);
                TryBeam(builder, tops[i], bottoms[i], frame.forward);
                if (i == 0 || !clear[i - 1]) continue;
                TryBeam(builder, tops[i - 1], tops[i], frame.up);
                TryBeam(builder, bottoms[i - 1], bottoms[i], frame.up);
                // The diagonals lean alternately, so the web zigzags.
                if (i % 2 == 0) TryBeam(builder, tops[i - 1], bottoms[i], frame.right);
                else TryBeam(builder, bottoms[i - 1], tops[i], frame.right);
            }

            // Towers split the curve into equal slots and stand at the slot centres, as bents do.
            int count = Mathf.Max(1, Mathf.RoundToInt(length / towerSpacing));
            float spacing = length / count;
            for (int i = 0; i < count; i++)
            {
                var frame = m_Src.FrameAt(start + (i + 0.5f) * spacing);
                var seat = frame.position - frame.up * (hang + trussDepth);
                if (seat.y - GroundAt(seat) < ledgerOverhang) continue;
                var across = Vector3.Cross(Vector3.up, frame.forward);
                across = across.sqrMagnitude > 1e-6f ? across.normalized : frame.right;
                // The legs hang from the ends of a cap under the bottom chord, as wide as the
                // girder is deep. The centre slot only marks the cap's height for the girts.
                var tower = new Bent();
                tower.tops[0] = seat - across * trussDepth;
                tower.tops[1] = seat;
                tower.tops[2] = seat + across * trussDepth;
                for (int side = 0; side < 3; side += 2)
                {
                    // TryPost batters a post by `batter` per unit of outward, so outward is
                    // scaled to give the towers' own batter.
                    var outward = across * ((side - 1) * towerBatter / batter);
                    tower.has[side] = TryPost(tower.tops[side], outward,
                            out tower.bottoms[side], out tower.full[side])
                        && IsClear(tower.tops[side], tower.bottoms[side], 0.006f);
                }
                if (!tower.has[0] && !tower.has[2]) continue;
                builder.Submesh = BentSlot;
                TryBeam(builder, tower.tops[0], tower.tops[2], frame.forward, postSize);
                BraceBent(builder, FinishBent(tower, frame.forward, builder), frame.forward);
            }
        }
    }
}
