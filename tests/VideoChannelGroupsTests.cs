/*
 * Checks the lifecycle of video channel groups: how ids are chosen, names, lookup, renaming,
 * channel membership and removal. Created and removed events are recorded in order in log, and the
 * test ends with a configuration save and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Recar2.Tests
{
    public class VideoChannelGroupsTests
    {
        [Fact]
        public void GroupsAreCreatedFoundRenamedAndRemoved()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var groups = kernel.VideoChannelGroups;
                var log = new List<string>();
                groups.VideoChannelGroupCreated += (s, e) => log.Add("+" + e.VideoChannelGroup.Id);
                groups.VideoChannelGroupRemoved += (s, e) => log.Add("-" + e.VideoChannelGroup.Id);

                var entry = groups.Create(5);
                // With no id given, the lowest free one, 1, is taken.
                var first = groups.Create();
                // Id 5 is already taken, so this group is expected to get the next free id, 2, and
                // to keep its given name.
                var taken = groups.Create(5, "Exit");
                Assert.Equal(new[] { 1, 2, 5 }, groups.Select(g => g.Id));
                Assert.Equal("Group 5", entry.Name);
                Assert.Equal("Exit", taken.Name);
                Assert.Same(first, groups.FindById(1));
                Assert.Null(groups.FindById(7));

                var renamed = false;
                entry.NameChanged += (s, e) => renamed = true;
                entry.Name = "Entry";
                Assert.True(renamed);

                var channels = kernel.VideoChannels.Take(2).ToArray();
                channels[0].Group = entry;
                channels[1].Group = entry;
                Assert.Equal(channels, entry.VideoChannels);
                // Removing a group detaches its channels; a second Remove returns false, and a
                // removed group can no longer be assigned.
                Assert.True(groups.Remove(entry));
                Assert.False(groups.Remove(entry));
                Assert.All(channels, c => Assert.Null(c.Group));
                Assert.Throws<ArgumentException>(() => channels[0].Group = entry);

                channels[0].Group = first;
                groups.Clear();
                Assert.Null(channels[0].Group);
                Assert.Empty(groups);
                // Clear removes the remaining groups highest id first, hence -2 before -1.
                Assert.Equal(new[] { "+5", "+1", "+2", "-5", "-2", "-1" }, log);

                groups.Create(4);
                // The reload logs -4 then +4: existing groups are removed first, then group 4
                // comes back from the saved data.
                TestKernel.LoadConfiguration(kernel, TestKernel.SaveConfiguration(kernel));
                Assert.Equal(new[] { "+4", "-4", "+4" }, log.Skip(6));
            }
        }
    }
}
