/*
 * Checks the arithmetic behind print layout and the thumbnail strip with fixed numbers: image size
 * in device-independent pixels, the printable area, centred fitting, and the strip's gauge,
 * visible range, centring scroll offset and unload band.
 */
using ImgView.Core;

namespace ImgView.Tests;

public class LayoutTests
{
    [Fact]
    public void NaturalPrintSizeUsesTheDpiOr96()
    {
        // 300 pixels at 300 dpi is one inch, 96 DIP; a NaN dpi counts as 96, so 600 pixels stay
        // 600.
        Assert.Equal((96.0, 600.0), PrintLayout.NaturalSizeDip(300, 600, 300, double.NaN));
        Assert.Equal((0.0, 10.0), PrintLayout.NaturalSizeDip(0, 10, 300, 300));
    }

    [Fact]
    public void PrintAreaIsTheImageableAreaElseTheInsetPageElseTheRawPage()
    {
        Assert.Equal((0.0, 20.0, 500.0, 700.0), PrintLayout.ChooseArea(600, 800, 500, 700, double.NaN, 20));
        // With no imageable width the page is inset by 24 on each side: 600-48 = 552 and 800-48 =
        // 752.
        Assert.Equal((24.0, 24.0, 552.0, 752.0), PrintLayout.ChooseArea(600, 800, 0, 700, 10, 10));
        // A 40-wide page cannot hold 48 of insets, and the raw page comes back.
        Assert.Equal((0.0, 0.0, 40.0, 800.0), PrintLayout.ChooseArea(40, 800, 0, 0, 0, 0));
        // A negative page height becomes 0.
        Assert.Equal((0.0, 0.0, 40.0, 0.0), PrintLayout.ChooseArea(40, -5, double.NaN, 700, 0, 0));
    }

    [Fact]
    public void FitCentresTheImageInTheAreaAndGivesNothingForDegenerateInput()
    {
        // 200x100 into a 100x100 area at (10,20): scale 0.5 gives 100x50, centred at y 20+25 = 45.
        var fit = PrintLayout.Fit(200, 100, 100, 100, 10, 20);
        Assert.Equal((10.0, 45.0, 100.0, 50.0), (fit.X, fit.Y, fit.Width, fit.Height));
        // Scale is the smaller of 300/200 and 100/100, so 1; x is 10+(300-200)/2 = 60.
        fit = PrintLayout.Fit(200, 100, 300, 100, 10, 20);
        Assert.Equal((60.0, 20.0, 200.0, 100.0), (fit.X, fit.Y, fit.Width, fit.Height));
        var none = PrintLayout.Fit(0, 100, 100, 100, 10, 20);
        Assert.Equal((10.0, 20.0, 0.0, 0.0), (none.X, none.Y, none.Width, none.Height));
    }

    [Fact]
    public void GaugeFractionIsClampedToOne()
    {
        // Index 0 of 4 gives 1/4; index 9 clamps to 1; a count of 0 gives 0.
        Assert.Equal(0.25, ThumbStrip.GaugeFraction(0, 4));
        Assert.Equal(1, ThumbStrip.GaugeFraction(9, 4));
        Assert.Equal(0, ThumbStrip.GaugeFraction(0, 0));
    }

    [Fact]
    public void VisibleRangeTakesTouchingCellsAndTheMarginWithinTheStrip()
    {
        // From offset 0 a 300-wide view reaches cell 3's edge at 300, and touching cells count.
        Assert.Equal((0, 3), ThumbStrip.VisibleRange(0, 300, 100, 10));
        // 250 to 550 covers cells 2 to 5; a margin of 1 widens that to 1 to 6.
        Assert.Equal((1, 6), ThumbStrip.VisibleRange(250, 300, 100, 10, margin: 1));
        Assert.Equal((0, 4), ThumbStrip.VisibleRange(double.NaN, 10_000, 100, 5, margin: 2));
        // A NaN cell width or no items gives the empty range (0, -1).
        Assert.Equal((0, -1), ThumbStrip.VisibleRange(0, 300, double.NaN, 10));
        Assert.Equal((0, -1), ThumbStrip.VisibleRange(0, 300, 100, 0));
    }

    [Fact]
    public void CenterOffsetIsClampedToTheScrollableWidth()
    {
        // Cell 5 is centred at 550, minus half of 300 gives 400; cell 9 would give 800 but clamps
        // to 1000-300 = 700; two cells fit the view, so no scroll.
        Assert.Equal(400, ThumbStrip.CenterOffset(5, 100, 300, 10));
        Assert.Equal(0, ThumbStrip.CenterOffset(0, 100, 300, 10));
        Assert.Equal(700, ThumbStrip.CenterOffset(9, 100, 300, 10));
        Assert.Equal(0, ThumbStrip.CenterOffset(1, 100, 300, 2));
    }

    [Fact]
    public void ItemsAreReleasedOnlyBeyondTheKeepBand()
    {
        // Visible range 10 to 20 with a band of 5 keeps 5 to 25.
        Assert.True(ThumbStrip.ShouldUnload(4, 10, 20, 5));
        Assert.False(ThumbStrip.ShouldUnload(5, 10, 20, 5));
        Assert.False(ThumbStrip.ShouldUnload(25, 10, 20, 5));
        Assert.True(ThumbStrip.ShouldUnload(26, 10, 20, 5));
        // With first past last, index 15 is still released.
        Assert.True(ThumbStrip.ShouldUnload(15, 20, 10, 5));
    }
}
