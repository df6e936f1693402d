using Windows.Foundation;
using Xunit;

namespace GoodRDP.Tests;

// Input and the recording area map view points to remote pixels through this rectangle.
public class SessionViewTests
{
    [Fact]
    public void Fit_KeepsTheAspectAndCentres()
    {
        Assert.Equal(new Rect(100, 0, 800, 500), SessionView.Destination("fit", 1000, 500, 1600, 1000, 1));
        Assert.Equal(new Rect(0, 150, 800, 500), SessionView.Destination("fit", 800, 800, 1600, 1000, 1));
    }

    [Fact]
    public void ActualSize_IsOneRemotePixelPerPhysicalPixel()
    {
        Assert.Equal(new Rect(100, 50, 800, 400), SessionView.Destination("100", 1000, 500, 1600, 800, 2));
        // Too big for the view: pinned to the top-left instead of centred off-screen.
        Assert.Equal(new Rect(0, 0, 1600, 800), SessionView.Destination("100", 1000, 500, 1600, 800, 1));
    }

    [Fact]
    public void Stretch_FillsTheView() =>
        Assert.Equal(new Rect(0, 0, 1000, 500), SessionView.Destination("stretch", 1000, 500, 640, 480, 1.5));
}
