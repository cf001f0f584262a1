namespace TorvoLia
{
    public interface IMbEmpty
    {
        bool IsEmpty { get; }
    }

    /// <summary>
    /// Values are const, so they are copied into each compiled caller; another assembly sees a
    /// changed value only after it is rebuilt.
    /// </summary>
    public static class Std
    {
        // -------------------------------------------------------------
        // Ngạch kích thước tiêu chuẩn (mm)
        // -------------------------------------------------------------
        public const double WcCenterMin = 381;    // tim bồn cầu — min
        public const double WcCenterRec = 457;    // tim bồn cầu — recommended
        public const double LavCenterMin = 381;   // tim lavabo — min
        public const double LavCenterRec = 508;   // tim lavabo — recommended
        public const double FixFrontMin = 533;    // chặn trước fixture — min
        public const double FixFrontRec = 760;    // chặn trước fixture — recommended
        /// <summary>
        /// Each Tight value sits below its Min and each Min at or below its Rec, e.g. aisle 800
        /// &lt; 900 &lt; 1065 mm and sink land 50 &lt; 300 &lt; 457 mm.
        /// </summary>
        public const double AisleMin = 900;       // KAN-I lối đi dao phòng tắm — min
        public const double AisleRec = 1065;      // KAN-I — recommended
        public const double SinkLandMin = 300;    // KAN-S phân bổ lavabo — min
        public const double SinkLandRec = 457;    // KAN-S — recommended
        public const double StoveLand = 300;      // KAN-S phân bổ bếp
        public const double AisleTight = 800;     // Lối đi KAN-I tối thiểu bắt buộc
        public const double SinkLandTight = 50;   // Khoảng đệm bồn rửa tối thiểu bắt buộc
        public const double WcCenterTight = 330;  // Lệch tâm WC tối thiểu bắt buộc
        public const double FixFrontTight = 450;  // Chặn trước fixture tối thiểu bắt buộc

        public const double TriMax = 7925;        // KAN-m2 [3.1.8]
        /// <summary>
        /// LegMin 1220 and LegMax 2745 bound one range; keep min below max.
        /// </summary>
        public const double LegMin = 1220;        // KAN-c [3.3.2] min
        public const double LegMax = 2745;        // KAN-c [3.3.2] max
        public const double BedSide = 600;        // KAN-ngh hai bên giường
        public const double BedFoot = 600;        // KAN-ngh final min
        public const double BedFootRec = 900;     // KAN-ngh draw target
        public const double WardrobeFrontMin = 600;  // KAN-const tủ (min clearance)
        public const double WardrobeFrontRec = 900;  // KAN-const tủ (target)
        public const double DineEdgeMin = 900;    // KAN-ph ghế ăn
        public const double DineEdgeRec = 1100;   // KAN-ph ghế ăn target
        public const double CoffeeGap = 450;      // Bàn sofa gap
        public const double Walk = 600;
        public const double WalkRec = 900;
    }
}
