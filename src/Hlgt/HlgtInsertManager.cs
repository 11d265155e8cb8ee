/*
 * Turns record values into plan positions and scale factors. PlanInsertPoint splits AbsoluteMeters
 * into a kilometre and a remainder. Metres below SegmentMeters go on the lower centreline, and the
 * rest go on the upper centreline starting again at the kilometre's start X. The point is then
 * offset outward, down for the right side and up otherwise. Every kilometre takes its Y from frame
 * 0.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QLDAutoCADPlugin.Hlgt
{
    public static class HlgtInsertManager
    {
        public static Point3d PlanInsertPoint(HlgtRecord record, int planKmStart = 0)
        {
            // Negative values are clamped to 0. For example, 12750 gives km0 12 and mRel 750;
            // since 750 ≥ 500, x = RoadStartX(12) + 250 × AlongScale on the upper line.
            var abs = record.AbsoluteMeters;
            if (abs < 0) abs = 0;
            var km0 = (int)(abs / 1000);
            var mRel = abs % 1000;
            var xStart = HlgtPlanLayout.RoadStartX(km0);
            HlgtPlanLayout.GetBalancedCenterlines(
                HlgtPlanLayout.FrameOriginY(0),
                out var yTopBalanced,
                out var yBotBalanced);
            double x, yBase;
            if (mRel < HlgtConstants.SegmentMeters)
            {
                x = xStart + mRel * HlgtPlanLayout.AlongScale;
                yBase = yBotBalanced;
            }
            else
            {
                x = xStart + (mRel - HlgtConstants.SegmentMeters) * HlgtPlanLayout.AlongScale;
                yBase = yTopBalanced;
            }

            var offsetY = HlgtPlanLayout.DatDuongBoOuterOffset + 1.0;
            var y = record.IsRightSide ? yBase - offsetY : yBase + offsetY;
            return new Point3d(x, y, 0);
        }

        /// <summary>
        /// Returns the largest uniform scale that fits the extents in the slot, and a zero width or
        /// height counts as 1. For example, 160 by 30 in 80 by 60 gives min(0.5, 2) = 0.5.
        /// </summary>
        public static double HoSoScale(Extents3d sourceExtents, double slotWidth = 80, double slotHeight = 60)
        {
            var w = sourceExtents.MaxPoint.X - sourceExtents.MinPoint.X;
            var h = sourceExtents.MaxPoint.Y - sourceExtents.MinPoint.Y;
            if (w < 1e-6) w = 1;
            if (h < 1e-6) h = 1;
            return Math.Min(slotWidth / w, slotHeight / h);
        }
    }
}
