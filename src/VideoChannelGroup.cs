/*
 * Groups the video channels of a container under numbered, named groups, and manages those groups
 * as a collection. Membership is stored on each channel's Group property, so a group finds its
 * channels by filtering the container's channels by reference. The collection assigns ids, keeps
 * groups created through Create ordered by Id, and raises created and removed events. Removing a
 * group first clears the Group of every channel in it. Groups are saved as "VideoChannelGroup"
 * children carrying an Id attribute, and loading replaces the whole collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Localization;
using Dalledor.Storage;

namespace Recar2
{
    public class VideoChannelGroup
    {
        private string _name;

        internal VideoChannelGroup(IVideoChannelContainer kernel, int id, string name)
        {
            Verify.Argument.IsNotNull(kernel, nameof(kernel));
            Verify.Argument.IsNotNull(name, nameof(name));
            Kernel = kernel;
            Id = id;
            _name = name;
        }

        public event EventHandler NameChanged;

        protected virtual void OnNameChanged(EventArgs args)
        {
            NameChanged?.Invoke(this, args);
        }

        internal IVideoChannelContainer Kernel { get; }
        public int Id { get; }

        /// <summary>
        /// Null names are rejected. NameChanged fires only when the new value differs from the
        /// stored one.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                Verify.Argument.IsNotNull(value, nameof(value));
                if (_name != value)
                {
                    _name = value;
                    OnNameChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Set by the collection on removal. From then on, VideoChannels is empty even if a channel
        /// still points at this group.
        /// </summary>
        public bool IsRemoved { get; internal set; }

        public IEnumerable<VideoChannel> VideoChannels
        {
            get
            {
                // Evaluated lazily on each enumeration against the container's current channels,
                // with reference equality so another group with the same Id never matches.
                return IsRemoved
                    ? Enumerable.Empty<VideoChannel>()
                    : Kernel.VideoChannels.Where(c => ReferenceEquals(c.Group, this));
            }
        }

        internal void SaveConfiguration(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, nameof(writer));
            writer.WriteParameter("Name", Name);
        }

        internal void LoadConfiguration(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));
            // Assigning through the property raises NameChanged when the stored name differs from
            // the current one.
            Name = reader.ReadParameter<string>("Name");
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class VideoChannelGroupEventArgs : EventArgs
    {
        public VideoChannelGroupEventArgs(VideoChannelGroup videoChannelGroup)
        {
            VideoChannelGroup = videoChannelGroup;
        }

        public VideoChannelGroup VideoChannelGroup { get; }
    }

    public class VideoChannelGroupsCollection : IReadOnlyList<VideoChannelGroup>
    {
        private static readonly LocalizationScope LocalizationScope = new LocalizationScope("Recar2.VideoChannelGroupsCollection");
        private readonly Kernel _kernel;
        private readonly List<VideoChannelGroup> _list;

        internal VideoChannelGroupsCollection(Kernel kernel)
        {
            Verify.Argument.IsNotNull(kernel, nameof(kernel));
            _kernel = kernel;
            _list = new List<VideoChannelGroup>();
        }

        public event EventHandler<VideoChannelGroupEventArgs> VideoChannelGroupCreated;

        protected virtual void OnVideoChannelGroupCreated(VideoChannelGroupEventArgs e)
        {
            VideoChannelGroupCreated?.Invoke(this, e);
        }

        public event EventHandler<VideoChannelGroupEventArgs> VideoChannelGroupRemoved;

        protected virtual void OnVideoChannelGroupRemoved(VideoChannelGroupEventArgs e)
        {
            VideoChannelGroupRemoved?.Invoke(this, e);
        }

        public VideoChannelGroup this[int index] => _list[index];

        public int Count => _list.Count;

        /// <summary>
        /// The preferred id is used only when it is positive and unused; otherwise the smallest
        /// free positive id is taken. With ids {1,2,4}, a preferred 2 yields 3 and a preferred 5
        /// yields 5.
        /// </summary>
        public VideoChannelGroup Create(int preferredId = 0, string name = null)
        {
            int id = preferredId > 0 && _list.All(g => g.Id != preferredId) ? preferredId : GenerateId();
            if (name == null)
            {
                // The default name comes from the localized template, falling back to "Group {0}",
                // giving for example "Group 3".
                name = string.Format(Locale.Current.Culture, Locale.Current.GetString(LocalizationScope + "NewGroupName", "Group {0}"), id);
            }

            var group = new VideoChannelGroup(_kernel, id, name);
            int insertIndex = _list.Count;
            // The group is inserted before the first group with a larger Id, which keeps a sorted
            // list sorted. With ids 1,2,4, a new id 3 goes to index 2, and a larger id is
            // appended.
            for (int i = 0; i < _list.Count; i++)
            {
                if (_list[i].Id > id)
                {
                    insertIndex = i;
                    break;
                }
            }
            _list.Insert(insertIndex, group);
            OnVideoChannelGroupCreated(new VideoChannelGroupEventArgs(group));
            return group;
        }

        private int GenerateId()
        {
            // Finds the lowest positive integer not in use, so ids {1,2,4} give 3 and an empty
            // list gives 1.
            HashSet<int> usedIds = new HashSet<int>(_list.Select(g => g.Id));
            int i = 1;
            for (; usedIds.Contains(i); i++)
            {
            }
            return i;
        }

        /// <summary>
        /// Returns null when no group has this id.
        /// </summary>
        public VideoChannelGroup FindById(int id)
        {
            return _list.FirstOrDefault(g => g.Id == id);
        }

        public bool Remove(VideoChannelGroup videoChannelGroup)
        {
            // Returns false for null and for a group not in this collection.
            if (videoChannelGroup == null)
            {
                return false;
            }
            int index = _list.IndexOf(videoChannelGroup);
            if (index < 0)
            {
                return false;
            }

            // Member channels are detached before the group leaves the list and before the removed
            // event fires.
            foreach (var c in _kernel.VideoChannels.Where(c => ReferenceEquals(c.Group, videoChannelGroup)))
            {
                c.Group = null;
            }

            _list.RemoveAt(index);
            videoChannelGroup.IsRemoved = true;
            OnVideoChannelGroupRemoved(new VideoChannelGroupEventArgs(videoChannelGroup));
            return true;
        }

        public void Clear()
        {
            if (_list.Count > 0)
            {
                // Every channel's Group is cleared, including channels that had no group.
                foreach (var c in _kernel.VideoChannels)
                {
                    c.Group = null;
                }


                // Walks from the end, so one removed event is raised per group in reverse list
                // order.
                for (int i = _list.Count - 1; i >= 0; i--)
                {
                    var g = _list[i];
                    _list.RemoveAt(i);
                    g.IsRemoved = true;
                    OnVideoChannelGroupRemoved(new VideoChannelGroupEventArgs(g));
                }
            }
        }

        internal void SaveConfiguration(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, nameof(writer));
            foreach (var group in _list)
            {
                var groupWriter = writer.BeginChildObject("VideoChannelGroup");
                groupWriter.WriteAttribute("Id", group.Id);
                group.SaveConfiguration(groupWriter);
                writer.EndChildObject(groupWriter);
            }
        }

        internal void LoadConfiguration(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));
            // Existing groups are cleared, with their removed events, before any loaded group is
            // added.
            Clear();
            foreach (var groupReader in reader.GetChildStorages())
            {
                // Children of any name are read, and int.MinValue marks a missing Id attribute, so
                // such entries are skipped.
                int groupId = groupReader.TryReadAttribute("Id", int.MinValue);
                if (groupId != int.MinValue)
                {
                    // Starts with an empty name because the real name is set by
                    // group.LoadConfiguration just after.
                    var group = new VideoChannelGroup(_kernel, groupId, string.Empty);
                    group.LoadConfiguration(groupReader);
                    // Loaded groups are appended in storage order without the Id sort or
                    // duplicate-id check that Create performs.
                    _list.Add(group);
                    OnVideoChannelGroupCreated(new VideoChannelGroupEventArgs(group));
                }
            }
        }

        public IEnumerator<VideoChannelGroup> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }
}
