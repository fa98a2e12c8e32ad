/*
 * Tests for User.Inventory and AdviseCounter. One group checks stack limits, using a comparer that
 * matches items by reference and caps each stack at three. Another checks FirstOrCreate finding an
 * owned item through its data. The last checks how AdviseCounter's interval and buy suggestion
 * respond to refused and accepted advice.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Game.Tests
{
  public class ItemsTests
  {
    private class Card : User.Inventory.IItem { }

    /// <summary>
    /// Matches items by reference only and gives every item a cap of three, so two of the same card
    /// fit but a further two (total four) do not.
    /// </summary>
    private class StackOfThree : User.Inventory.IItemComparer
    {
      public bool Equals(User.Inventory.IItem x, User.Inventory.IItem y) { return ReferenceEquals(x, y); }
      public int GetHashCode(User.Inventory.IItem obj) { return obj.GetHashCode(); }
      public int GetMaxAmount(User.Inventory.IItem item) { return 3; }
    }

    /// <summary>
    /// Skin is both the data and the factory for its owned item. Owned keeps a link back to its
    /// Skin through Data, which is how FirstOrCreate matches an inventory item to the data it was
    /// asked for.
    /// </summary>
    private class Skin : IItemData<Skin, Skin.Owned>
    {
      public class Owned : IDataItem<Skin, Owned>, User.Inventory.IItem
      {
        public Owned(Skin data) { Data = data; }
        public Skin Data { get; private set; }
      }

      public Owned CreateItem() { return new Owned(this); }
    }

    [Fact]
    public void InventoryRefusesAnAddOverTheCapAndDropsItemsAtZero()
    {
      var inventory = new User.Inventory(new StackOfThree());
      var card = new Card();

      Assert.True(inventory.Add(card, 2));
      // 2 + 2 = 4 is over the cap of three, so the whole add is refused and the amount stays at 2
      // rather than being clamped.
      Assert.False(inventory.Add(card, 2));
      Assert.Equal(2, inventory.GetAmount(card));

      Assert.True(inventory.Remove(card, 2));
      Assert.False(inventory.Contains(card));
    }

    [Fact]
    public void FirstOrCreateReturnsTheOwnedItemOfThatDataOrANewOne()
    {
      var owned = new Skin();
      var other = new Skin();
      var inventory = new User.Inventory(new StackOfThree());
      var item = owned.CreateItem();
      inventory.Add(item);

      Assert.Same(item, inventory.FirstOrCreate<User.Inventory.IItem, Skin, Skin.Owned>(owned));
      var created = inventory.FirstOrCreate<User.Inventory.IItem, Skin, Skin.Owned>(other);
      Assert.Same(other, created.Data);
      // FirstOrCreate only builds the item for data with no match and leaves adding it to the
      // caller.
      Assert.False(inventory.Contains(created));
    }

    [Fact]
    public void AdviseCounterBacksOffOnRefusalsAndAsksForABuyAfterTwoInARow()
    {
      // A fresh random id per run.
      var counter = new AdviseCounter(Guid.NewGuid().ToString());

      counter.RecordAdviceRefusedInternal();
      // One refusal sets the interval to 3 and the next one doubles it to 6, the point at which a
      // buy suggestion is asked for; an acceptance drops the interval back to 3.
      Assert.Equal(3, counter.Interval);
      Assert.False(counter.GiveBuySuggestion());

      counter.RecordAdviceRefusedInternal();
      Assert.Equal(6, counter.Interval);
      Assert.Equal(6, counter.BattlesTillNextAdvise);
      Assert.True(counter.GiveBuySuggestion());

      counter.RecordAdviceAcceptedInternal();
      Assert.Equal(3, counter.Interval);
      Assert.False(counter.GiveBuySuggestion());
    }
  }
}
