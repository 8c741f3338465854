/*
 * Checks that AffectionRatingManager clamps each adjustment to the store's MinRating and
 * MaxRating, raises OnRatingChanged with the new value, and keeps a separate saved rating for each
 * character set id that comes back when that set is made active again.
 */
using UnityEngine;
using Xunit;

public class AffectionTests
{
    [Fact]
    public void RatingStaysWithinZeroToHundredAndIsSavedPerSet()
    {
        TestEnvironment.Fresh();
        var manager = AffectionRatingManager.EnsureExists();
        int? announced = null;
        manager.OnRatingChanged += r => announced = r;

        var up = manager.AdjustRatingBy(150);
        Assert.Equal((AffectionRatingStore.MaxRating, true, true), (manager.Rating, up.RatingChanged, up.TierChanged));
        Assert.Equal(AffectionRatingStore.MaxRating, announced);
        // The rating is already at MaxRating, so +5 clamps to the same value and reports no
        // change.
        Assert.False(manager.AdjustRatingBy(5).RatingChanged);
        Assert.Equal(AffectionRatingStore.MinRating, manager.AdjustRatingBy(-500).NewRating);

        manager.SwitchActiveSet("set-a");
        manager.AdjustRatingBy(40);
        manager.SwitchActiveSet("set-b");
        // A set with no saved rating starts at DefaultRating, so set-b does not carry over set-a's
        // value.
        Assert.Equal(AffectionRatingStore.DefaultRating, manager.Rating);
        manager.AdjustRatingBy(10);
        manager.SwitchActiveSet("set-a");
        Assert.Equal(40, manager.Rating);
        Assert.Equal(10, AffectionRatingStore.LoadForSet("set-b"));
    }
}
