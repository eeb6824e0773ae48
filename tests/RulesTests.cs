/*
 * Tests the rules for saved settings, tracked contacts and stages, how the next-contact day is
 * worked out, and the Unix timestamp conversions. The first test saves through one Settings
 * instance and loads into another, so what it checks has gone through storage and not just through
 * memory. The next-contact test adds a stage to GlobalClass.GlobalSettings first, because
 * getNextContact takes the stage's days from there.
 */
using System;
using Xunit;

namespace MelleMex.Tests
{
    public class RulesTests : AddinTest
    {
        [Fact]
        public void Settings_SaveThenLoad_KeepsProfileTrackedAndStages_AndLookupsIgnoreCase()
        {
            Settings settings = new Settings();
            settings.Add(new MySettings { Email = "Me@Example.com", AccountID = "42" });
            settings.AddTracked(new MyTracked { Email = "Anna@Example.org", ContactName = "Anna Berg", Stage = "A1", Created = "1", LastSent = "2", LastReceived = "3", Description = "met", NextContact = "-4" });
            settings.AddStage(new MyStage { Stage = "Lead", StageID = "A1", StageContact = "3", StageLength = "14", StageNext = "2" });
            settings.Save();

            // A fresh instance holds nothing until Load, so every value asserted below was read
            // back from what Save wrote.
            Settings loaded = new Settings();
            loaded.Load();
            Assert.Equal(new[] { "Me@Example.com", "42" }, new[] { loaded.GetEmail, loaded.GetAccountID });
            // The lookup key differs from the saved email only in case, yet the test expects the
            // full record back, with each of its fields unchanged.
            MyTracked tracked = loaded.GetTracked(new MyTracked { Email = "anna@example.ORG" });
            Assert.Equal(new[] { "Anna@Example.org", "Anna Berg", "A1", "1", "2", "3", "met", "-4" },
                new[] { tracked.Email, tracked.ContactName, tracked.Stage, tracked.Created, tracked.LastSent, tracked.LastReceived, tracked.Description, tracked.NextContact });
            MyStage stage = loaded.GetStage(new MyStage { StageID = "a1" });
            Assert.Equal(new[] { "Lead", "A1", "3", "14", "2" }, new[] { stage.Stage, stage.StageID, stage.StageContact, stage.StageLength, stage.StageNext });

            // A second Load, as each form region's start does, reads the file again without duplicates.
            loaded.Load();
            // Each key below differs from an existing entry only in case, and the counts stay at
            // one. So Add, AddTracked and AddStage must match existing keys without regard to case
            // instead of appending.
            loaded.Add(new MySettings { Email = "ME@example.com", AccountID = "7" });
            loaded.AddTracked(new MyTracked { Email = "ANNA@example.org" });
            loaded.AddStage(new MyStage { StageID = "a1" });
            Assert.Equal(new[] { 1, 1, 1 }, new[] { loaded.Items.Count, loaded.Tracked.Count, loaded.Stage.Count });
        }

        /// <summary>
        /// Gives the Unix timestamp, as a string, of the current time moved back by the given
        /// number of days, in the form getNextContact takes its times.
        /// </summary>
        private static string DaysAgo(int days)
        {
            return Convert.ToString(GlobalClass.DateTimeToUnixTimestamp(DateTime.Now.AddDays(-days)));
        }

        [Fact]
        public void GetNextContact_CountsTheStagesDaysFromTheLastSend_UnlessHeardFromSince()
        {
            // Stage "1" gets 7 contact days, and the expected results come from that: sent 2 days
            // ago gives 7 - 2 = 5, and created 3 days ago with no send gives 7 - 3 = 4.
            GlobalClass.GlobalSettings.AddStage(new MyStage { StageID = "1", StageContact = "7" });
            // Not heard from: the stage's days count from the last send, or from creation.
            Assert.Equal("5", GlobalClass.getNextContact("", DaysAgo(2), DaysAgo(10), "1"));
            Assert.Equal("4", GlobalClass.getNextContact("", "", DaysAgo(3), "1"));
            // Heard from after the last send: due since the reply.
            Assert.Equal("-1", GlobalClass.getNextContact(DaysAgo(1), DaysAgo(2), DaysAgo(10), "1"));
            // An unknown stage has no days; a time that does not parse gives 0 too.
            Assert.Equal("0", GlobalClass.getNextContact("", DaysAgo(0), DaysAgo(5), "9"));
            Assert.Equal("0", GlobalClass.getNextContact("", "yesterday", DaysAgo(5), "1"));
        }

        [Fact]
        public void UnixTimestamps_ConvertBothWays()
        {
            DateTime time = new DateTime(2026, 12, 18, 13, 45, 30, DateTimeKind.Local);
            Assert.Equal(time, GlobalClass.UnixTimeStampToDateTime(GlobalClass.DateTimeToUnixTimestamp(time)));
            // The Unix epoch, expressed in local time, must convert to 0, so the conversion allows
            // for the local time zone offset.
            Assert.Equal(0, GlobalClass.DateTimeToUnixTimestamp(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime()));
        }
    }
}
