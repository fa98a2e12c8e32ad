/*
 * Pins ScoresMath values. A kill of 3 is worth 30, but 60 for the first kill after
 * ResetFirstBlood. The tier-2 last-man-standing score falls from 100 with one survivor to 0 with
 * seven. Combo(12) gives 50 and Combo(-3) gives 0.
 */
using Xunit;

namespace Game.Tests
{
  public class ScoresMathTests
  {
    [Fact]
    public void FirstKillAfterResetScoresDoubleThenNormal()
    {
      ScoresMath.ResetFirstBlood();
      Assert.Equal(60, ScoresMath.Kill(3));
      Assert.Equal(30, ScoresMath.Kill(3));
      ScoresMath.ResetFirstBlood();
      Assert.Equal(20, ScoresMath.Kill(1));
    }

    [Theory]
    [InlineData(1, 2, 100)]
    [InlineData(3, 2, 40)]
    [InlineData(6, 2, 20)]
    [InlineData(7, 2, 0)]
    public void LastManStandingScoreFallsWithSurvivors(int alive, int tier, int expected)
    {
      Assert.Equal(expected, ScoresMath.LastManStandingSurviveScore(alive, tier));
    }

    [Fact]
    public void ComboMultiplierIsClamped()
    {
      Assert.Equal(50, ScoresMath.Combo(12));
      Assert.Equal(0, ScoresMath.Combo(-3));
    }
  }
}
