/*
 * Checks the WPF collection helpers. BuildSorts orders a sequence by a list of sort descriptions
 * whose property names may be dotted paths. The sort tests cover ascending and descending keys,
 * value-type segments, null segments, an empty sort list and an unknown property.
 * SerializableObservableCollection must serialize with handlers attached, and the subscribers must
 * stay with the original rather than travel into the copy.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DORMELIA.WPF.Collections;
using Xunit;

namespace Security.Tests
{
    public class CollectionsTests
    {
        public class Issuer
        {
            public string Name { get; set; }
        }

        public class Certificate
        {
            public string Subject { get; set; }
            public int Serial { get; set; }
            public Issuer Issuer { get; set; }
            public DateTime Issued { get; set; }
        }

        /// <summary>
        /// There are two certificates per issuer, so a second key decides their order; serials 1 to
        /// 4 follow the subjects.
        /// </summary>
        private static readonly Certificate[] Certificates =
        {
            new Certificate { Subject = "mail", Serial = 1, Issuer = new Issuer { Name = "Root B" } },
            new Certificate { Subject = "www", Serial = 2, Issuer = new Issuer { Name = "Root A" } },
            new Certificate { Subject = "vpn", Serial = 3, Issuer = new Issuer { Name = "Root B" } },
            new Certificate { Subject = "ftp", Serial = 4, Issuer = new Issuer { Name = "Root A" } },
        };

        private static SortDescription Sort(string propertyName, SortDirection direction)
        {
            return new SortDescription { PropertyName = propertyName, Direction = direction };
        }

        [Fact]
        public void BuildSorts_SortsByADottedPathThenByADescendingKey()
        {
            // Issuer name ascending puts Root A's serials 2 and 4 first, then Root B's 1 and 3;
            // serial descending orders each pair, giving ftp, www, vpn, mail.
            var sorted = Certificates.BuildSorts(new[]
            {
                Sort("Issuer.Name", SortDirection.Ascending),
                Sort("Serial", SortDirection.Descending),
            });
            Assert.Equal(new[] { "ftp", "www", "vpn", "mail" }, sorted.Select(c => c.Subject));

            var descending = Certificates.BuildSorts(new[] { Sort("Issuer..Name.", SortDirection.Descending), Sort("Subject", SortDirection.Ascending) });
            Assert.Equal(new[] { "mail", "vpn", "ftp", "www" }, descending.Select(c => c.Subject));
        }

        [Fact]
        public void BuildSorts_ReadsValueTypeSegmentsAndKeysPastANullSegment()
        {
            var certificates = new[]
            {
                new Certificate { Subject = "mail", Issued = new DateTime(2024, 1, 5), Issuer = new Issuer { Name = "Root B" } },
                new Certificate { Subject = "www", Issued = new DateTime(2021, 3, 9) },
                new Certificate { Subject = "vpn", Issued = new DateTime(2023, 7, 2), Issuer = new Issuer { Name = "Root A" } },
            };
            // Year is read through a DateTime value, so a segment may be a value type; the three
            // sort by issue year.
            Assert.Equal(new[] { "www", "vpn", "mail" }, certificates.BuildSorts(new[] { Sort("Issued.Year", SortDirection.Ascending) }).Select(c => c.Subject));
            // www has no issuer, so its path stops at a null segment; that certificate still
            // sorts, and it comes before Root A and Root B.
            Assert.Equal(new[] { "www", "vpn", "mail" }, certificates.BuildSorts(new[] { Sort("Issuer.Name", SortDirection.Ascending) }).Select(c => c.Subject));
        }

        [Fact]
        public void BuildSorts_ReturnsTheSourceWithoutSortsAndRejectsUnknownPaths()
        {
            // With no sort descriptions the source comes back as the same instance, unsorted.
            Assert.Same(Certificates, Certificates.BuildSorts(new SortDescription[0]));
            // A segment that names no property throws ArgumentNullException instead of yielding a
            // null key.
            Assert.Throws<ArgumentNullException>(() => Certificates.BuildSorts(new[] { Sort("Issuer.Missing", SortDirection.Ascending) }));
        }

        [Fact]
        public void SerializableObservableCollection_IsWrittenWithoutItsSubscribers()
        {
            var collection = new SerializableObservableCollection<string> { "a" };
            int collectionChanges = 0, propertyChanges = 0;
            // Handlers on this test object, which is not serializable.
            NotifyCollectionChangedEventHandler onCollection = (s, e) => collectionChanges++;
            PropertyChangedEventHandler onProperty = (s, e) => propertyChanges++;
            collection.CollectionChanged += onCollection;
            ((INotifyPropertyChanged)collection).PropertyChanged += onProperty;
            // One Add raises one collection change and two property changes, for Count and the
            // indexer.
            collection.Add("b");
            Assert.Equal(1, collectionChanges);
            Assert.Equal(2, propertyChanges);

            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            // Serializing succeeds although the handlers belong to a non-serializable object, so
            // they are not written.
            formatter.Serialize(stream, collection);
            stream.Position = 0;
            var copy = (SerializableObservableCollection<string>)formatter.Deserialize(stream);

            // Changes to the copy raise nothing in the original's handlers.
            copy.Add("c");
            Assert.Equal(new[] { "a", "b", "c" }, copy);
            Assert.Equal(1, collectionChanges);
            Assert.Equal(2, propertyChanges);

            // The copy raises events to handlers attached after it was read back.
            copy.CollectionChanged += onCollection;
            copy.Remove("a");
            Assert.Equal(2, collectionChanges);
            // Unsubscribing from the original leaves the copy's subscription alone, and adding d
            // to the original counts nothing.
            collection.CollectionChanged -= onCollection;
            collection.Add("d");
            Assert.Equal(2, collectionChanges);
        }
    }
}
