using Pineapple.ViewModels;

namespace Tests.Pineapple;

public sealed class MainViewModelTests
{
    private static TimeSpan T(string clock) => TimeSpan.Parse(clock);

    [Theory]
    [InlineData("10:00", "09:00", "18:00", true)]    // inside
    [InlineData("09:00", "09:00", "18:00", true)]    // the start counts
    [InlineData("18:00", "09:00", "18:00", false)]   // the end does not
    [InlineData("08:59", "09:00", "18:00", false)]   // before
    [InlineData("23:30", "22:00", "06:00", true)]    // across midnight, before it
    [InlineData("05:59", "22:00", "06:00", true)]    // across midnight, after it
    [InlineData("12:00", "22:00", "06:00", false)]   // across midnight, outside
    [InlineData("03:00", "07:00", "07:00", true)]    // equal ends: all day
    public void KeyPressWindow(string now, string from, string to, bool inside) =>
        Assert.Equal(inside, MainViewModel.InKeyPressWindow(T(now), T(from), T(to)));

    [Theory]
    [InlineData("17:59:59", "18:00:00", "18:00", true)]   // the tick that reaches it
    [InlineData("17:59:58", "17:59:59", "18:00", false)]  // not yet
    [InlineData("18:00:00", "18:00:01", "18:00", false)]  // already passed: no second turn-off
    [InlineData("23:59:59", "00:00:00", "00:00", true)]   // midnight itself
    [InlineData("23:59:30", "00:00:30", "00:00", true)]   // a tick that spans midnight
    [InlineData("23:59:30", "00:00:30", "12:00", false)]
    public void AutoOffMoment(string previous, string now, string at, bool reached) =>
        Assert.Equal(reached, MainViewModel.AutoOffReached(T(previous), T(now), T(at)));
}
