/*
 * Tests how the key collection merges, deletes and times keys. TryAdd either adds a key or updates
 * an existing one with the same id, and how much it updates depends on the incoming status.
 * UpdateKeyType fills in each key's queue time from its position. DeleteKey removes a key by id.
 */
using VALVABEX.TRS5000EvoM8;
using Xunit;

public class KeysDataTests
{
    /// <summary>
    /// Gives each key a one-byte Data equal to its id, so the records stay distinguishable.
    /// </summary>
    static KeyData Key(uint id, uint status, int pos, string name) =>
        new KeyData { uiKeyID = id, Status = status, KeyPos = pos, FirstName = name, Data = new byte[] { (byte)id } };

    [Fact]
    public void TryAddAddsUpdatesAndMovesKeys()
    {
        var keys = new KeysData();
        keys.TryAdd(Key(1, 1, 1, "a"), false);
        keys.TryAdd(Key(2, 1, 2, "b"), false);
        Assert.Equal(2, keys.Count);

        keys.TryAdd(Key(2, 3, 5, "changed"), false);     // status below 6: only the position
        // The collection keeps insertion order, so index 1 is the key with id 2.
        Assert.Equal((5, "b", 1u), (keys[1].KeyPos, keys[1].FirstName, keys[1].Status));

        keys.TryAdd(Key(2, 6, 0, "done"), false);        // status 6 or more: the whole record
        Assert.Equal((0, "done", 6u), (keys[1].KeyPos, keys[1].FirstName, keys[1].Status));
        Assert.Equal(2, keys.Count);
    }

    [Fact]
    public void DeleteKeyAndQueueTimes()
    {
        var keys = new KeysData();
        keys.TryAdd(Key(1, 1, 1, "a"), false);
        keys.TryAdd(Key(2, 1, 3, "b"), false);
        keys.UpdateKeyType(1250);
        // The key at position 3 gets 3 × 1250 = 3750 seconds, which is shown as 01:02:30.
        Assert.Equal("01:02:30", keys[1].sQueueTime);
        // DeleteKey takes an id, not an index: removing id 1 leaves id 2, and the unknown id 99 is
        // ignored without an error.
        keys.DeleteKey(1);
        keys.DeleteKey(99);
        Assert.Single(keys);
        Assert.Equal(2u, keys[0].uiKeyID);
    }
}
