/*
 * Pins the SimpleJson behaviour the client relies on. Untyped parsing yields long for integers,
 * double for fractions, and JsonArray and JsonObject for containers, and ToString writes the same
 * text back. Typed deserialization fills the public fields and properties of plain classes,
 * including enums, nullables, nested lists, dictionaries, arrays and UTC DateTime values.
 */
using System;
using System.Collections.Generic;
using SimpleJson;
using Xunit;

namespace Game.Tests
{
  public class SimpleJsonTests
  {
    public enum Colour { Red, Green }

    /// <summary>
    /// Each member kind the round trip must handle. missing is never set, so the copy must come
    /// back with null there.
    /// </summary>
    public class Sample
    {
      public string name;
      public int level;
      public float ratio;
      public Colour colour;
      public int? missing;
      public List<Sample> children;
      public Dictionary<string, long> counts;
      public int[] values;
      public DateTime when { get; set; }
    }

    [Fact]
    public void ParsesNumbersAsLongOrDoubleAndWritesJsonBack()
    {
      var json = (JsonObject)SimpleJson.SimpleJson.DeserializeObject("{\"a\":1,\"b\":2.5,\"c\":[true,null,\"x\\\"y\"],\"d\":{}}");

      Assert.IsType<long>(json["a"]);
      Assert.IsType<double>(json["b"]);
      Assert.IsType<JsonArray>(json["c"]);
      Assert.IsType<JsonObject>(json["d"]);
      Assert.Equal("{\"a\":1,\"b\":2.5,\"c\":[true,null,\"x\\\"y\"],\"d\":{}}", json.ToString());
      // Truncated input throws SerializationException.
      Assert.Throws<System.Runtime.Serialization.SerializationException>(() => SimpleJson.SimpleJson.DeserializeObject("{\"a\":"));
    }

    [Fact]
    public void PocoRoundTrips()
    {
      var sample = new Sample
      {
        name = "tank",
        level = 3,
        ratio = 0.5f,
        colour = Colour.Green,
        children = new List<Sample> { new Sample { name = "child", values = new[] { 1, 2 } } },
        counts = new Dictionary<string, long> { { "kills", 7 } },
        when = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc),
      };

      var copy = SimpleJson.SimpleJson.DeserializeObject<Sample>(SimpleJson.SimpleJson.SerializeObject(sample));

      Assert.Equal("tank", copy.name);
      Assert.Equal(3, copy.level);
      Assert.Equal(0.5f, copy.ratio);
      Assert.Equal(Colour.Green, copy.colour);
      Assert.Null(copy.missing);
      Assert.Equal(new[] { 1, 2 }, copy.children[0].values);
      Assert.Equal(7L, copy.counts["kills"]);
      Assert.Equal(sample.when, copy.when);
      // DateTime equality ignores Kind, so Kind is checked separately to confirm the value stays
      // Utc.
      Assert.Equal(DateTimeKind.Utc, copy.when.Kind);
    }

    [Fact]
    public void FillsHandlerResponseFromServerJson()
    {
      var date = SimpleJson.SimpleJson.DeserializeObject<HandlerResponses.ClanWarDate>(
        "{\"isWarBattleDay\":true,\"isWarDefinitionDay\":false,\"nextClanWarStartingDate\":\"2021-03-04T05:06:07.000Z\"}");

      Assert.True(date.isWarBattleDay);
      Assert.False(date.isWarDefinitionDay);
      Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), date.nextClanWarStartingDate);
      // A JSON null must come back as null.
      Assert.Null(SimpleJson.SimpleJson.DeserializeObject<HandlerResponses.ClanWarDate>("{\"nextClanWarStartingDate\":null}").nextClanWarStartingDate);
    }
  }
}
