/*
 * Covers paging, reordering, predicate composition, time formatting and zone conversion, byte and
 * text conversions, reflection helpers, enumerations, argument guards and CorrelationDetail
 * copying. Each test calls extension or static helpers on plain values and compares the result
 * with a hand-worked expectation. Holder and Note give the reflection helpers public, nullable,
 * interface and private properties to write, and Color supplies a name-based Enumeration.
 */
using System.Linq.Expressions;
using Meltelix.Core.Domain.Common;
using Meltelix.Core.Infrastructure.Sorting;

namespace Meltelix.Core.Infrastructure.Tests;

public class DataTests
{
    public class Item : ISortable
    {
        public string Name { get; set; }
        public int SortOrder { get; set; }
    }

    public class Holder
    {
        public DayOfWeek Day { get; set; }
        public Guid? Id { get; set; }
        public ISortable Sortable { get; set; }
    }

    /// <summary>
    /// Note is marked serializable so ToByteArray can round-trip it; Item is not, and yields null.
    /// </summary>
    [Serializable]
    public class Note
    {
        public string Text { get; set; }
        private string Hidden { get; set; } = "h";
    }

    public class Color : Enumeration
    {
        public static readonly Color Red = new("red");
        public static readonly Color Blue = new("blue");

        /// <summary>
        /// A public parameterless constructor is kept beside the private named one, presumably for
        /// the enumeration helpers.
        /// </summary>
        public Color()
        {
        }

        private Color(string name) : base(name)
        {
        }
    }

    [Fact]
    public void PagingSortingAndPredicates()
    {
        // Page 5 of size 10 skips 40 of 45 items, leaving 41 to 45; 45 / 10 rounds up to 5 pages,
        // so there is a previous page and no next one.
        var page = PagedList<int>.Create(Enumerable.Range(1, 45).AsQueryable(), 5, 10);
        Assert.Equal(new[] { 41, 42, 43, 44, 45 }, page);
        Assert.Equal((5, 45, true, false), (page.TotalPages, page.TotalCount, page.HasPreviousPage, page.HasNextPage));
        // Page 3 of only 5 items lies past the end and comes back empty rather than throwing.
        Assert.Empty(PagedList<int>.Create(Enumerable.Range(1, 5).AsQueryable(), 3, 10));

        var items = Enumerable.Range(1, 5).Select(i => new Item { Name = "i" + i, SortOrder = i }).ToList<ISortable>();
        // Moving the item at order 2 to order 4 shifts i3 and i4 up by one.
        var reordered = SortingService.Reorder(items, 2, 4).Cast<Item>().Select(item => item.Name);
        Assert.Equal(new[] { "i1", "i3", "i4", "i2", "i5" }, reordered);
        // This result holds only if the first call renumbered SortOrder on the shared items: i2
        // then sits at 4 and moves to the front.
        reordered = SortingService.Reorder(items, 4, 1).Cast<Item>().Select(item => item.Name);
        Assert.Equal(new[] { "i2", "i1", "i3", "i4", "i5" }, reordered);

        Expression<Func<int, bool>> small = x => x < 3;
        Expression<Func<int, bool>> even = y => y % 2 == 0;
        // The two lambdas name their parameter differently, so OrElse must bind both bodies to one
        // parameter; 1 and 2 are small, 4 and 6 even.
        Assert.Equal(new[] { 1, 2, 4, 6 }, Enumerable.Range(1, 6).Where(small.OrElse(even).Compile()));
        // The composed expression also runs as an IQueryable filter; only 2 is both small and
        // even.
        Assert.Equal(new[] { 2 }, Enumerable.Range(1, 6).AsQueryable().Where(small.AndAlso(even)));
        // A null second operand returns the first expression itself.
        Assert.Same(small, small.AndAlso(null));
    }

    [Fact]
    public void TimeFormatsAndZones()
    {
        // One day, 2 hours and 5 minutes prints as 26 total hours.
        Assert.Equal("26h 5m 0s", new TimeSpan(1, 2, 5, 0).ToTotalHoursFormat());
        // With no whole hours the hour part is left out.
        Assert.Equal("5m 3s", new TimeSpan(0, 5, 3).ToTotalHoursFormat());
        // 1:59:45 rounds its seconds up to 2h 0m, and 0:59:45 likewise to 1h 0m.
        Assert.Equal("2h 0m", new TimeSpan(1, 59, 45).ToHoursAndMinutes());
        Assert.Equal("1h 0m", new TimeSpan(0, 59, 45).ToHoursAndMinutes());
        // 25 hours prints 1h 0m, so this format shows only the hour component and drops the whole
        // day.
        Assert.Equal("1h 0m", TimeSpan.FromHours(25).ToTimeFormat());
        Assert.Equal("60m 0s", TimeSpan.FromMinutes(90).ToMinutesAndSecondsFormat());
        // 135 minutes becomes 2.15, hours before the point and leftover minutes after, not 2.25.
        Assert.Equal(2.15, 135.ToHourly());
        // 119 gives 1, whole minutes with the remainder dropped.
        Assert.Equal(1, 119.ToMinutes());

        var utc = new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(new DateTime(2026, 7, 1, 14, 0, 0), utc.ToTimeZone("Europe/Berlin"));
        // An unknown zone id falls back to the offset in minutes: 12:00 plus 90 is 13:30.
        Assert.Equal(new DateTime(2026, 7, 1, 13, 30, 0), utc.ToTimeZone("Nowhere/Custom", 90));
        // The reverse conversion takes Berlin's 14:00 back to the original UTC instant.
        Assert.Equal(utc, new DateTime(2026, 7, 1, 14, 0, 0).CopyToAnotherTimeZoneUtc("Europe/Berlin", 0));
        // AsTimeZone keeps the clock reading unchanged whatever offset is given.
        Assert.Equal(new DateTime(2026, 7, 1, 5, 30, 0), new DateTime(2026, 7, 1, 5, 30, 0).AsTimeZone("Bar/Nowhere", 330));
    }

    [Fact]
    public void ConversionsReflectionAndEnumerations()
    {
        var bytes = new Note { Text = "hello" }.ToByteArray();
        Assert.Equal("hello", bytes.ToObjectOfT<Note>().Text);
        Assert.Null(new Item().ToByteArray());
        // Unparseable text turns into Guid.Empty rather than throwing.
        Assert.Equal(Guid.Empty, "nope".ToGuid());
        // Non-digits, the minus sign included, are dropped: "a-12b3" leaves 123.
        Assert.Equal(123, "a-12b3".ToLong());
        Assert.Equal(string.Empty, ((object)null).ToText());

        Assert.True(5.IsSimpleType());
        Assert.False(new Note().IsSimpleType());
        Assert.True(typeof(Item).HasInterface<ISortable>());
        Assert.True("42".TryCast<int>(out var number) && number == 42);
        var note = (Note)typeof(Note).CreateInstance();
        // The setter reaches the private Hidden property as well.
        typeof(Note).SetPropertyValue(note, "Hidden", "changed");
        Assert.Equal("changed", typeof(Note).GetPropertyValue<string>(note, "Hidden"));
        var holder = new Holder { Sortable = new Item() };
        // The text is converted into the Guid? type of Id.
        typeof(Holder).SetPropertyValue(holder, "Id", "0f8fad5b-d9cb-469f-a165-70867728950e");
        // Enum properties take either the number, 2 for Tuesday, or the member name, as the next
        // call shows.
        typeof(Holder).SetPropertyValue(holder, "Day", 2);
        Assert.Equal(DayOfWeek.Tuesday, holder.Day);
        typeof(Holder).SetPropertyValue(holder, "Day", "Friday");
        // Null clears a reference property; assigning an object keeps that same instance.
        typeof(Holder).SetPropertyValue(holder, "Sortable", null);
        Assert.Equal((DayOfWeek.Friday, Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), (ISortable)null), (holder.Day, holder.Id, holder.Sortable));
        var item = new Item();
        typeof(Holder).SetPropertyValue(holder, "Sortable", item);
        Assert.Same(item, holder.Sortable);

        Assert.Same(Color.Blue, "blue".ToEnumeration<Color>());
        // A name with no matching enumeration member throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => "green".ToEnumeration<Color>());
    }

    [Fact]
    public void GuardsThrowForBlankDefaultAndNegativeValues()
    {
        // Whitespace alone counts as blank and throws ArgumentNullException, the same type as for
        // null.
        Assert.Throws<ArgumentNullException>(() => ThrowException.IfNullOrWhiteSpace(" ", "name"));
        Assert.Throws<ArgumentNullException>(() => ThrowException.IfNull(null, "value"));
        Assert.ThrowsAny<ArgumentException>(() => ThrowException.IfDefault(Guid.Empty, "id"));
        Assert.ThrowsAny<ArgumentException>(() => ThrowException.IfLessThanZero(-1, "count"));
        Assert.ThrowsAny<ArgumentException>(() => ThrowException.IfLessThanOrEqualToZero(0m, "amount"));
        // Zero passes the less-than-zero guard but fails the less-than-or-equal guard above; the
        // name argument is optional.
        ThrowException.IfLessThanZero(0, "count");
        ThrowException.IfNullOrWhiteSpace("x");
    }

    [Fact]
    public void CorrelationDetailCopiesItsOwnSession()
    {
        var source = new CorrelationDetail { SessionId = "session-1", TenantId = Guid.NewGuid(), ProductId = 4, CorrelationId = Guid.NewGuid() };

        var copy = new CorrelationDetail(source);
        // The second constructor replaces SessionId and copies the rest.
        var renamed = new CorrelationDetail(source, "session-2");

        Assert.Equal("session-1", copy.SessionId);
        Assert.Equal("session-2", renamed.SessionId);
        Assert.Equal(source.TenantId, copy.TenantId);
        // The logger data stores ProductId under the key "Product".
        Assert.Equal(4, copy.ToLoggerData()["Product"]);
        Assert.Equal("session-1", copy.ToLoggerData()["SessionId"]);
    }
}
