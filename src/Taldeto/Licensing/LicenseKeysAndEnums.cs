/*
 * Defines the option lists that indicator and drawing-tool properties choose from, plus a static
 * holder for the license-check constants. Enum members carry TypeConverter attributes, so the
 * property grid shows them through a converter instead of as raw names. The licensing class holds
 * only compile-time constants and keeps no state.
 */
#region Using declarations
using System.ComponentModel;
using NinjaTrader.Core;
#endregion
#region Taldeto embedded licensing (LicenseKeys)
namespace Taldeto.Licensing
{
    /// <summary>
    /// Holds only the RSA public key (modulus and exponent in the .NET XML key format), so
    /// signatures can be checked with it but not made.
    /// </summary>
    internal static class LicenseKeys
    {
        // Embedded so the indicator stays one self-contained file (SC / NT8 one-indicator rule).
        internal const string PublicXml = @"<RSAKeyValue><Modulus>hcwQ0PHELe6ddtxuBK90EA+g+28Hles88aXlTbaJZyDvMxvakwJJfgy83xzJiYu2LtJWN5OId8Xj67NtQ3+DzeoCF2T19PHUhaAYpxlx8xw0Hok6iLPwCmU6XS2vJ7g6iqnQf38oEcPWw3vgI8rkvEYwbTNWSmFVhDHKBDjIRbnAtOElxZl6yWgK/2mBGlDnL03w/CDM/9DCp3hYS8ZYW904WtrI8WYghXCRUOPrGufQCetVa9BbyJKwQ1YjbUc84ss6fxBJImrkkg+xZ6SeWMCYZHJQHaOoxYbgAVtIlH538CkoKBWN1CpiC3NzxpnwUQ+HDtzBBP+9F38/st5PIw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        internal const string Kid = "taldeto-1";
        /// <summary>
        /// RS256 names RSA signatures over SHA-256, which matches the RSA key above.
        /// </summary>
        internal const string Alg = "RS256";
        internal const string ApiBase = "https://license-server.example/taldeto-license";
    }
}
#endregion
namespace NinjaTrader.NinjaScript.DrawingTools {
    [TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPosition {
        BottomLeft,
        BottomRight,
        Center,
        TopLeft,
        TopRight
    }

    /// <summary>
    /// Has eight edge and corner positions; unlike TextPosition it has no Center.
    /// </summary>
    [TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPositionFine {
        BottomLeft,
        BottomMiddle,
        BottomRight,
        MiddleLeft,
        MiddleRight,
        TopLeft,
        TopMiddle,
        TopRight
    }

    /// <summary>
    /// Controls the apparent size of the marker shape drawn on the chart.
    /// </summary>
    [TypeConverter(typeof(CoreEnumConverter))]
    public enum ChartMarkerSize {
        /// <summary>Extra small / tiny -- just a dot (used for heavily overlapping contextual bubbles).</summary>
        ExtraSmall,
        /// <summary>Small -- compact bubble, contextual default.</summary>
        Small,
        /// <summary>Medium -- standard bubble size.</summary>
        Medium,
        /// <summary>Large -- prominent / headline alerts.</summary>
        Large,
        /// <summary>Extra large -- maximum prominence.</summary>
        ExtraLarge
    }

    /// <summary>
    /// It has no access modifier, so it is internal and only this assembly can use it.
    /// </summary>
    enum RegionHighlightMode {
        Time,
        Price
    }
}
namespace NinjaTrader.NinjaScript.Indicators.Taldeto {
    // Alert-price styling. Auto = zoom-driven (the default).
    public enum TaldetoPriceStyle { Auto, Line, Bricks, Off }
}
namespace NinjaTrader.NinjaScript
{
	#region Taldeto zone enums
    /// <summary>
    /// The explicit numbers keep each member's integer value fixed if members are reordered or
    /// added.
    /// </summary>
    public enum TaldetoZoneBasis { SignedFlow = 0, SettlementOI = 1, EstimatedOI = 2 }
    public enum TaldetoZoneMode  { LockedAtOpen = 0, Dynamic = 1 }
	#endregion
}
