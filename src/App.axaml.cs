using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
namespace WelnoZa.UI;
public partial class App : Application
{
    private static partial class XamlClosure_1
    {
        private static SolidColorBrush CreateSolid(uint color)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(color) };
        }

        private static GradientStop Stop(uint color, double offset)
        {
            return new GradientStop { Color = Color.FromUInt32(color), Offset = offset };
        }

        /// <summary>
        /// The gradient always starts at the top-left corner. An end of (0, 1) runs top to bottom
        /// and (1, 0) runs left to right. Other values give a diagonal.
        /// </summary>
        private static LinearGradientBrush CreateLinear(double endX, double endY, params GradientStop[] stops)
        {
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(endX, endY, RelativeUnit.Relative)
            };
            // Stops are added in the order given, so callers pass them with offsets rising from 0
            // to 1.
            foreach (GradientStop stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            return brush;
        }

        /// <summary>
        /// The centre and the gradient origin are set to the same point, so the fill spreads evenly
        /// outward. The radii are fixed and relative to the bounds, so the glow is an ellipse
        /// taller than it is wide.
        /// </summary>
        private static RadialGradientBrush CreateRadial(double centerX, double centerY, params GradientStop[] stops)
        {
            RadialGradientBrush brush = new RadialGradientBrush
            {
                Center = new RelativePoint(centerX, centerY, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(centerX, centerY, RelativeUnit.Relative),
                RadiusX = RelativeScalar.Parse("32%"),
                RadiusY = RelativeScalar.Parse("76%")
            };
            foreach (GradientStop stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            return brush;
        }

        /// <summary>
        /// Every Build method returns a new brush and never reads the service provider. Builders
        /// that share a colour, such as Build_1 and Build_4, still hand out separate objects.
        /// </summary>
        public static object Build_1(IServiceProvider services) => CreateSolid(4278216640u);

        public static object Build_2(IServiceProvider services) => CreateSolid(4279532244u);

        public static object Build_3(IServiceProvider services) => CreateSolid(4278210456u);

        public static object Build_4(IServiceProvider services) => CreateSolid(4278216640u);

        public static object Build_5(IServiceProvider services) => CreateSolid(4279532244u);

        public static object Build_6(IServiceProvider services) => CreateSolid(4278210456u);

        /// <summary>
        /// Color.FromUInt32 reads the value as alpha, red, green, blue from the top byte down.
        /// uint.MaxValue is therefore opaque white.
        /// </summary>
        public static object Build_7(IServiceProvider services) => CreateSolid(uint.MaxValue);

        public static object Build_8(IServiceProvider services) => CreateSolid(uint.MaxValue);

        public static object Build_9(IServiceProvider services) => CreateSolid(uint.MaxValue);

        public static object Build_10(IServiceProvider services) => CreateSolid(1711302592u);

        public static object Build_11(IServiceProvider services) => CreateSolid(3422578624u);

        public static object Build_12(IServiceProvider services) => CreateSolid(3605459708u);

        public static object Build_13(IServiceProvider services) => CreateSolid(4279310886u);

        public static object Build_14(IServiceProvider services) => CreateSolid(1509976000u);

        public static object Build_15(IServiceProvider services) => CreateSolid(3740596220u);

        public static object Build_16(IServiceProvider services) => CreateSolid(618231558u);

        public static object Build_17(IServiceProvider services) => CreateSolid(1725527814u);

        public static object Build_18(IServiceProvider services) => CreateSolid(4288299269u);

        public static object Build_19(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(1459617791u, 0), Stop(922746879u, 1));

        public static object Build_20(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(2197815295u, 0), Stop(1560281087u, 1));

        public static object Build_21(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(822083583u, 0), Stop(520093695u, 1));

        public static object Build_22(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3185317924u, 0), Stop(2594441748u, 1));

        public static object Build_23(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3874498612u, 0), Stop(3434614812u, 1));

        public static object Build_24(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4002810386u, 0), Stop(3732145676u, 1));

        public static object Build_25(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4279534314u, 0), Stop(4278216648u, 1));

        public static object Build_26(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4280980728u, 0), Stop(4278875868u, 1));

        public static object Build_27(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4278214328u, 0), Stop(4278209688u, 1));

        /// <summary>
        /// Build_28 and Build_29 differ only in the centre, which is top-left here and bottom-left
        /// in Build_29. The last stop, 26560, is below 2^24, so its alpha byte is 0 and the glow
        /// fades to fully transparent at the edge.
        /// </summary>
        public static object Build_28(IServiceProvider services) =>
            CreateRadial(0, 0, Stop(3205795583u, 0), Stop(1912633576u, 0.38), Stop(604007124u, 0.72), Stop(26560u, 1));

        public static object Build_29(IServiceProvider services) =>
            CreateRadial(0, 1, Stop(3205795583u, 0), Stop(1912633576u, 0.38), Stop(604007124u, 0.72), Stop(26560u, 1));

        public static object Build_30(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3909091327u, 0), Stop(3605918714u, 1));

        public static object Build_31(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(4211081215u, 0), Stop(4007455738u, 1));

        public static object Build_32(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3771261176u, 0), Stop(3501774580u, 1));

        public static object Build_33(IServiceProvider services) => CreateSolid(3269913845u);

        public static object Build_34(IServiceProvider services) => CreateSolid(1285992382u);

        public static object Build_35(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(3695924584u, 0), Stop(3527165528u, 1));

        public static object Build_36(IServiceProvider services) => CreateSolid(4127195135u);

        /// <summary>
        /// Build_37 and Build_38 mirror each other. The darker end is swapped, and the middle stop
        /// at 0.45 becomes 0.55, so both bands have the same width measured from their dark edge.
        /// </summary>
        public static object Build_37(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(905969664u, 0), Stop(301989888u, 0.45), Stop(0u, 1));

        public static object Build_38(IServiceProvider services) =>
            CreateLinear(0, 1, Stop(0u, 0), Stop(301989888u, 0.55), Stop(905969664u, 1));

        /// <summary>
        /// Build_39 and Build_40 are the horizontal counterparts of the two vertical fades above.
        /// Stop 0u is transparent, so each one fades out completely on one side.
        /// </summary>
        public static object Build_39(IServiceProvider services) =>
            CreateLinear(1, 0, Stop(872415232u, 0), Stop(301989888u, 0.45), Stop(0u, 1));

        public static object Build_40(IServiceProvider services) =>
            CreateLinear(1, 0, Stop(0u, 0), Stop(301989888u, 0.55), Stop(872415232u, 1));

        public static object Build_41(IServiceProvider services) => CreateSolid(1627389951u);

        public static object Build_42(IServiceProvider services) => CreateSolid(2667577343u);

        public static object Build_43(IServiceProvider services) => CreateSolid(2667577343u);

        public static object Build_44(IServiceProvider services) => CreateSolid(3103784959u);
    }
}
