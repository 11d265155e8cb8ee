namespace QLDAutoCADPlugin.Hlgt
{
    /// <summary>
    /// Geometry of the HLGT plan. One frame per km, frames of consecutive kms side by side. Each km
    /// is two 500 m strips at 0.3825 drawing units per metre, both starting at RoadStartX(km):
    /// m 0–500 along the bottom centreline and 500–1000 along the top one. Across the road a scale
    /// of its own keeps the road land and corridor lines readable.
    /// </summary>
    public static class HlgtPlanLayout
    {
        public const double AlongScale = 0.3825;
        public const double AcrossScale = 3.0;
        public const double RoadHalfWidthMeters = 3.5;
        public const double FrameWidth = 240.0;
        public const double FrameHeight = 260.0;
        public const double TitleBand = 20.0;

        public const double StripLength = HlgtConstants.SegmentMeters * AlongScale;

        /// <summary>From the centreline to the outer line of the road land.</summary>
        public const double DatDuongBoOuterOffset = (RoadHalfWidthMeters + HlgtConstants.DatDuongBoMeters) * AcrossScale;

        /// <summary>From the centreline to the corridor line.</summary>
        public const double HlatOuterOffset = DatDuongBoOuterOffset + HlgtConstants.HlatMeters * AcrossScale;

        public static double FrameOriginX(int km) => km * FrameWidth;

        public static double FrameOriginY(int row) => -row * FrameHeight;

        public static double RoadStartX(int km) => FrameOriginX(km) + (FrameWidth - StripLength) / 2;

        /// <summary>The two strips centred in the lower and upper halves of the frame below its
        /// title band, so both sets of corridor lines fit inside it.</summary>
        public static void GetBalancedCenterlines(double frameOriginY, out double yTop, out double yBot)
        {
            var usable = FrameHeight - TitleBand;
            yBot = frameOriginY + usable / 4;
            yTop = frameOriginY + usable * 3 / 4;
        }
    }
}
