using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using User;
using Xunit;

namespace Game.Tests
{
  /// <summary>Rules the garage, store and economy jobs rest on (energy, coupons, VIP levels), through the game's own
  /// classes.</summary>
  public class JobsStoreRulesTests
  {
    /// <summary>The profile's data answered from a table; unset members are their type's default.</summary>
    public class ProfileData : DispatchProxy
    {
      public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

      protected override object Invoke(MethodInfo method, object[] args)
      {
        object value;
        if (Values.TryGetValue(method.Name.Replace("get_", ""), out value)) return value;
        return method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
      }
    }

    private static LocalProfile Profile(ProfileData data)
    {
      return new LocalProfile((LocalProfile.IData)(object)data, UniqueId.Empty, UniqueId.Empty, UniqueId.Empty, DateTime.MinValue);
    }

    private class Coupon : Store.IExpirableCoupon
    {
      public DateTime ExpireTime { get; set; }
      public TimeSpan Duration { get; set; }
    }

    [Fact]
    public void EnergyRechargesOneUnitPerIntervalAndTheWaitCountsEveryMissingUnit()
    {
      var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
      var data = DispatchProxy.Create<LocalProfile.IData, ProfileData>();
      var table = ((ProfileData)(object)data).Values;
      table["UtcNow"] = now;
      table["TimePerNextEnergy"] = TimeSpan.FromMinutes(10);
      table["MaxEnergyNormalPlayer"] = 5;
      table["AdsPlacements"] = new List<AdsPlacementData>();
      table["Ranks"] = new RankDataCollection(new[] { ScriptableObject.CreateInstance<RankData>() });
      table["Leagues"] = new LeagueDataCollection(new[] { ScriptableObject.CreateInstance<LeagueData>() });
      var profile = Profile((ProfileData)(object)data);
      profile.Energy = 5;
      profile.Energy = 1;
      // The timer starts when energy drops from full: 4 units missing, the first at 12:10.
      Assert.Equal(now.AddMinutes(40), profile.GetRechargeEnergyTime(5));
      Assert.Equal(TimeSpan.FromMinutes(40), profile.GetTimeToRechargeEnergy(5));
      Assert.Equal(now, profile.GetRechargeEnergyTime(1));
      Assert.Equal(TimeSpan.Zero, profile.GetTimeToRechargeEnergy(0));

      // 25 minutes later two intervals have passed; the third unit is 5 minutes away.
      table["UtcNow"] = now.AddMinutes(25);
      profile.Update();
      Assert.Equal(3, profile.Energy);
      Assert.Equal(TimeSpan.FromMinutes(5), profile.TimeToNextEnergy);

      // A long absence fills up to the cap only.
      table["UtcNow"] = now.AddHours(5);
      profile.Update();
      Assert.Equal(5, profile.Energy);
      Assert.True(profile.IsEnergyFull);
    }

    [Fact]
    public void QueuedCouponsRunOneAfterAnotherAndExpiredOnesAreSkipped()
    {
      var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
      var first = new Coupon { Duration = TimeSpan.FromHours(1) };
      var second = new Coupon { Duration = TimeSpan.FromHours(2) };
      var queue = new ExpirableCouponQueue();
      Store.IExpirableCoupon active = null;
      queue.Enqueue(now, ref active, first);
      Assert.Same(first, active);
      Assert.Equal(now.AddHours(1), first.ExpireTime);
      // A second coupon waits while the first runs.
      queue.Enqueue(now, ref active, second);
      Assert.Same(first, active);
      Assert.Single(queue);

      // When the first ends, the second runs from the first's end.
      Assert.Same(second, queue.DequeNextValid(now.AddHours(1.5), first));
      Assert.Equal(now.AddHours(3), second.ExpireTime);

      // Coupons whose chained time already passed are dropped: a ends at +2 h, b at +3 h, both before +3.5 h.
      var a = new Coupon { Duration = TimeSpan.FromHours(1) };
      var b = new Coupon { Duration = TimeSpan.FromHours(1) };
      var c = new Coupon { Duration = TimeSpan.FromHours(1) };
      queue = new ExpirableCouponQueue(new Store.IExpirableCoupon[] { a, b, c });
      Assert.Same(c, queue.DequeNextValid(now.AddHours(3.5), first));
      Assert.Equal(now.AddHours(4), c.ExpireTime);
      Assert.Null(queue.DequeNextValid(now.AddHours(9), c));
    }

    [Fact]
    public void VipLevelsAreOrderedByTheirPointsWhateverTheListOrder()
    {
      var levels = new List<VipLevelData>();
      foreach (int points in new[] { 500, 0, 100 })
      {
        var level = ScriptableObject.CreateInstance<VipLevelData>();
        level.VipPointsNeeded = points;
        levels.Add(level);
      }
      var collection = new VipLevelDataCollection(levels);

      Assert.Equal(new[] { 0, 100, 500 }, collection.ConvertAll(l => l.VipPointsNeeded));
      Assert.Equal(100, collection.GetByVipPoints(250).VipPointsNeeded);
      Assert.Equal(500, collection.GetNext(collection.GetByVipPoints(100)).VipPointsNeeded);
      Assert.Null(collection.GetPrev(collection[0]));
      Assert.Null(collection.GetByVipPoints(-1));
    }
  }
}
