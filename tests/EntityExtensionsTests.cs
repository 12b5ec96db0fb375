/*
 * Exercises the entity extension methods against real in-memory SQLite databases, and checks how
 * EntityExtensionException formats its error details. Database tests seed rows through EntryAddAll
 * and act through the extensions. They then compare either the returned values or the table read
 * back by raw SQL, so tracked entities alone cannot make a write look successful. Error tests
 * cover both ways a failure surfaces: with an error action, the action receives the exception and
 * the call returns false or null; without one, the exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>Each test opens its own in-memory database through the example's context.</summary>
    [Trait("Database", "SQLite")]
    public class EntityExtensionsDatabaseTests
    {
        /// <summary>
        /// Rows are seeded in argument order, so with AUTOINCREMENT the first name gets Id 1, the
        /// second Id 2 and so on; the caller disposes the returned context.
        /// </summary>
        static PeopleContext Seeded(params string[] names)
        {
            var db = new PeopleContext();
            Assert.True(db.EntryAddAll(names.Select(n => (object)new Person { Name = n }).ToList()));
            return db;
        }

        // Reads the table itself, not what the context tracks.
        static List<string> Stored(PeopleContext db) =>
            db.Database.SqlQuery<string>("SELECT Name FROM People ORDER BY Id").ToList();

        [Fact]
        public void AddStoresRows()
        {
            using var db = Seeded("Ann", "Bob");
            Assert.True(db.EntryAdd(new Person { Name = "Cy" }));
            Assert.Equal(new[] { "Ann", "Bob", "Cy" }, Stored(db));
        }

        [Fact]
        public void UpdateWritesNewValues()
        {
            using var db = Seeded("Ann", "Bob", "Cy");
            // Indexing relies on GetAll yielding Ann, Bob and Cy in that order; updates are then
            // checked both for one entity and for a batch.
            var people = db.GetAll<Person>();
            people[0].Name = "Anna";
            Assert.True(db.EntryUpdate(people[0]));
            people[1].Name = "Bobby";
            people[2].Name = "Cyd";
            Assert.True(db.EntryUpdateAll(new object[] { people[1], people[2] }));
            Assert.Equal(new[] { "Anna", "Bobby", "Cyd" }, Stored(db));
        }

        [Fact]
        public void DeleteRemovesRows()
        {
            using var db = Seeded("Ann", "Bob", "Cy");
            var people = db.GetAll<Person>();
            Assert.True(db.EntryDelete(people[0]));
            Assert.True(db.EntryDeleteAll(new object[] { people[1], people[2] }));
            Assert.Empty(Stored(db));
        }

        [Fact]
        public void GetAllReadsWholeSet()
        {
            using var db = Seeded("Ann", "Bob");
            Assert.Equal(new[] { "Ann", "Bob" }, db.GetAll<Person>().Select(p => p.Name));
            Assert.Equal(new[] { "Ann", "Bob" }, db.GetAllSurrogate<Person, string>(p => p.Name));
            var anonymous = (List<object>)db.GetAllAnonymousType<Person>(p => new { p.Name });
            // Anonymous types compare by property values, and within one assembly the same shape
            // is one type, so these literals equal the projected rows.
            Assert.Equal(new object[] { new { Name = "Ann" }, new { Name = "Bob" } }, anonymous);
        }

        [Fact]
        public void GetSearchFilters()
        {
            using var db = Seeded("Ann", "Bob", "Abe");
            // Results keep insertion order: Ann and Abe match, Bob does not.
            Assert.Equal(new[] { "Ann", "Abe" }, db.GetSearch<Person>(p => p.Name.StartsWith("A")).Select(p => p.Name));
            Assert.Equal(new[] { "Bob" }, db.GetSearch<Person, string>(p => p.Name.EndsWith("b"), p => p.Name));
            var anonymous = (List<object>)db.GetSearchAnonymousType<Person>(p => p.Name == "Abe", p => new { p.Id });
            // Abe was seeded third, so its Id is 3.
            Assert.Equal(new object[] { new { Id = 3 } }, anonymous);
        }

        [Fact]
        public void GetFirstTakesFirstMatchOrNothing()
        {
            using var db = Seeded("Ann", "Bob", "Abe");
            Assert.Equal("Ann", db.GetFirst<Person>(p => p.Name.StartsWith("A")).Name);
            Assert.Equal(2, db.GetFirst<Person, int>(p => p.Name == "Bob", p => p.Id));
            Assert.Equal(new { Name = "Abe" }, db.GetFirstAnonymousType<Person>(p => p.Id == 3, p => new { p.Name }));

            // No match gives null for entities and anonymous projections, but 0, the int default,
            // for a value projection.
            Assert.Null(db.GetFirst<Person>(p => p.Name == "Zed"));
            Assert.Equal(0, db.GetFirst<Person, int>(p => p.Name == "Zed", p => p.Id));
            Assert.Null(db.GetFirstAnonymousType<Person>(p => p.Name == "Zed", p => new { p.Name }));
        }

        [Fact]
        public void GetSingleTakesTheOneMatch()
        {
            using var db = Seeded("Ann", "Bob", "Abe");
            Assert.Equal(2, db.GetSingle<Person>(p => p.Name == "Bob").Id);
            Assert.Equal(2, db.GetSingle<Person, int>(p => p.Name == "Bob", p => p.Id));
            Assert.Equal(new { Id = 2 }, db.GetSingle<Person>(p => p.Name == "Bob", p => new { p.Id }));

            // Only the entity overload returns null on no match; both projecting overloads throw
            // instead, and all three throw when Ann and Abe both match.
            Assert.Null(db.GetSingle<Person>(p => p.Name == "Zed"));
            Assert.Throws<InvalidOperationException>(() => db.GetSingle<Person, int>(p => p.Name == "Zed", p => p.Id));
            Assert.Throws<InvalidOperationException>(() => db.GetSingle<Person>(p => p.Name == "Zed", p => new { p.Id }));

            Assert.Throws<InvalidOperationException>(() => db.GetSingle<Person>(p => p.Name.StartsWith("A")));
            Assert.Throws<InvalidOperationException>(() => db.GetSingle<Person, int>(p => p.Name.StartsWith("A"), p => p.Id));
            Assert.Throws<InvalidOperationException>(() => db.GetSingle<Person>(p => p.Name.StartsWith("A"), p => new { p.Id }));
        }

        [Fact]
        public void GetQueryListRunsCallersQuery()
        {
            using var db = Seeded("Ann", "Bob", "Cy");
            var query = db.People.Where(p => p.Id > 1).OrderByDescending(p => p.Id).Select(p => p.Name);
            // The caller's filter and ordering are kept: Ids 3 and 2 in descending order give Cy,
            // then Bob.
            Assert.Equal(new[] { "Cy", "Bob" }, db.GetQueryList(query));
        }

        [Fact]
        public void FailedWriteGoesToErrorActionOrThrows()
        {
            using var db = new PeopleContext();
            EntityExtensionException reported = null;
            // A Person with no Name breaks the NOT NULL column, so the save fails and the call
            // returns false after handing the error to the action.
            Assert.False(db.EntryAdd(new Person(), e => reported = e));
            Assert.Contains("NOT NULL constraint failed", reported.ErrorDetailString);

            using var other = new PeopleContext();
            // Without an error action the same failure is thrown, checked here on a second
            // context.
            Assert.Throws<EntityExtensionException>(() => other.EntryAdd(new Person()));
        }

        [Fact]
        public void FailedReadGoesToErrorActionOrThrows()
        {
            using var db = Seeded("Ann");
            EntityExtensionException reported = null;
            // A local method call cannot be translated to SQL, so the query fails.
            Assert.Null(db.GetSearch<Person>(p => p.Name == p.ToString() + "x", e => reported = e));
            // With an action, the failed query returns null and the exception goes to the action;
            // without one it is thrown.
            Assert.NotNull(reported);
            Assert.Throws<EntityExtensionException>(() => db.GetSearch<Person>(p => p.Name == p.ToString() + "x"));
        }

        [Fact]
        public void SaveWithNothingPendingReturnsFalse()
        {
            using var db = new PeopleContext();
            // An empty list leaves nothing to save, which the call reports as false.
            Assert.False(db.EntryAddAll(new List<object>()));
        }

        [Fact]
        public void BatchWithUnmarkableItemWritesNothing()
        {
            using var db = new PeopleContext();
            EntityExtensionException reported = null;
            // A plain object is not an entity in the model, so the batch fails; the table check
            // shows the valid Ann row was not written either.
            Assert.False(db.EntryAddAll(new List<object> { new Person { Name = "Ann" }, new object() }, e => reported = e));
            Assert.NotNull(reported);
            Assert.Empty(Stored(db));
        }
    }

    public class ErrorDetailTests
    {
        [Fact]
        public void RepeatedMessageIsSkippedButCounted()
        {
            var exception = new EntityExtensionException("A", new Exception("A", new Exception("B")));
            // Numbers count every exception in the chain: the inner A repeats the outer message
            // and is skipped but still takes number 2, so B becomes 3.
            Assert.Equal(new List<string> { "1 - A", "3 - B" }, exception.ErrorDetailList);
            // Each entry is prefixed with a newline, so the string starts with a line break.
            Assert.Equal("\n1 - A\n3 - B", exception.ErrorDetailString);
        }

        [Fact]
        public void EmptyMessageGivesNoDetails()
        {
            var exception = new EntityExtensionException("", new Exception("B"));
            // An empty top message yields no list and an empty string, even though the inner
            // exception has a message.
            Assert.Null(exception.ErrorDetailList);
            Assert.Equal(string.Empty, exception.ErrorDetailString);
        }
    }
}
