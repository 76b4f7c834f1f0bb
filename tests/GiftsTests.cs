/*
 * Feeds raw JSON event strings to Gifts built with default Settings and records the log lines and
 * unit coins of each action it hands on. The action callback also checks that every action id is
 * 32 lowercase hex digits.
 */
using System.Collections.Generic;
using Xunit;

namespace TTInteractive.Tests
{
    public class GiftsTests
    {
        readonly List<string> log = new List<string>();
        readonly List<int> actions = new List<int>();
        readonly Gifts gifts;

        public GiftsTests()
        {
            gifts = new Gifts(new Settings(), log.Add, (id, coins) => { Assert.Matches("^[0-9a-f]{32}$", id); actions.Add(coins); });
        }

        static string Gift(string data) { return "{\"event\":\"gift\",\"data\":{" + data + "}}"; }

        [Fact]
        public void MappedGiftHandsOneActionPerUnitWithItsUnitCoins()
        {
            // "rOSE" still matches the default gift name, and repeatCount 3 gives three actions of
            // 7 coins each.
            gifts.Receive(Gift("\"giftName\":\"rOSE\",\"repeatCount\":3,\"giftType\":2,\"diamondCount\":7"));
            Assert.Equal(new[] { 7, 7, 7 }, actions);
            Assert.Equal(3, log.FindAll(line => line.StartsWith("Gift rOSE from unknown x3 unitCoins=7 action=")).Count);
        }

        [Fact]
        public void UnmappedGiftsOtherEventsAndInvalidJsonHandNothing()
        {
            gifts.Receive(Gift("\"giftName\":\"Lion\",\"diamondCount\":7"));
            // A non-gift event is dropped without a log line, which is why the log below has only
            // two entries.
            gifts.Receive("{\"event\":\"chat\",\"data\":{\"giftName\":\"Rose\"}}");
            gifts.Receive("{not json");
            Assert.Empty(actions);
            Assert.Equal(new[] { "Gift Lion from unknown x1 unitCoins=7 ignored (unmapped)", "Ignored invalid JSON" }, log);
        }

        [Fact]
        public void StreakGiftWaitsForRepeatEnd()
        {
            gifts.Receive(Gift("\"giftName\":\"Rose\",\"giftType\":1,\"repeatEnd\":false,\"diamondCount\":1"));
            // Only a JSON boolean true ends the wait: the string "true" still logs "waiting for
            // streak end", even with no giftType.
            gifts.Receive(Gift("\"giftName\":\"Rose\",\"repeatEnd\":\"true\",\"diamondCount\":1"));
            Assert.Empty(actions);
            Assert.EndsWith("waiting for streak end", log[1]);
            gifts.Receive(Gift("\"giftName\":\"Rose\",\"giftType\":1,\"repeatEnd\":true,\"diamondCount\":1"));
            Assert.Equal(new[] { 1 }, actions);
        }

        [Fact]
        public void SmallerDiamondCountWinsAndGifterFallsBack()
        {
            // diamondCount 1 in giftDetails beats 5 at top level because the smaller wins,
            // giftName is taken from giftDetails, and user.nickname Ann beats the top-level
            // nickname Bob.
            gifts.Receive(Gift("\"giftDetails\":{\"giftName\":\"Rose\",\"diamondCount\":1},\"diamondCount\":5,\"user\":{\"nickname\":\"Ann\"},\"nickname\":\"Bob\""));
            // Here 4 beats 9, and an empty user object falls back to the top-level nickname Bob.
            gifts.Receive(Gift("\"giftName\":\"Rose\",\"giftDetails\":{\"diamondCount\":9},\"diamondCount\":4,\"user\":{},\"nickname\":\"Bob\",\"uniqueId\":\"cid\""));
            // A blank nickname falls back to uniqueId, and a gift with no diamondCount carries 0
            // coins.
            gifts.Receive(Gift("\"giftName\":\"Rose\",\"nickname\":\" \",\"uniqueId\":\"cid\""));
            Assert.Equal(new[] { 1, 4, 0 }, actions);
            Assert.Contains(" from Ann x1 unitCoins=1 ", log[0]);
            Assert.Contains(" from Bob x1 unitCoins=4 ", log[1]);
            Assert.Contains(" from cid x1 unitCoins=0 ", log[2]);
        }
    }
}
