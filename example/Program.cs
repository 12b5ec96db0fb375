/*
 * Wires Entity Framework 6 to an in-memory SQLite database and runs a short demo of the entity
 * extension methods against it. The configuration registers the SQLite provider, and the context
 * opens and owns a connection whose table is created by hand. Main adds one Person per
 * command-line argument, renames the row with Id 1, searches, deletes the last row and prints the
 * table after each step. A final add of a plain object sends its failure to the error action.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Linq;

namespace Example
{
    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Registers SQLite with EF6 in code; EF finds it beside the context.</summary>
    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
        }
    }

    /// <summary>A fresh in-memory database for each context; it lives as long as the context's connection.</summary>
    public class PeopleContext : DbContext
    {
        /// <summary>
        /// Turning off the initializer stops EF from creating or checking the schema, because Open
        /// makes the table itself.
        /// </summary>
        static PeopleContext() => Database.SetInitializer<PeopleContext>(null);

        /// <summary>
        /// Passing true lets the context dispose the connection, and the in-memory database ends
        /// with it.
        /// </summary>
        public PeopleContext() : base(Open(), true) { }

        public DbSet<Person> People { get; set; }

        static DbConnection Open()
        {
            // A :memory: database exists only while this one connection stays open, so this method
            // opens it and leaves it open.
            var connection = new SQLiteConnection("Data Source=:memory:");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE People (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL)";
                command.ExecuteNonQuery();
            }
            return connection;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            using var db = new PeopleContext();
            void Print(string step) =>
                Console.WriteLine(step + ": " + string.Join(", ", db.GetAll<Person>().Select(p => p.Id + "=" + p.Name)));

            db.EntryAddAll(args.Select(name => (object)new Person { Name = name }).ToList());
            Print("added");

            // AUTOINCREMENT starts at 1, so Id 1 is the first argument's row; with no arguments
            // nothing matches and the rename is skipped.
            var first = db.GetFirst<Person>(p => p.Id == 1);
            if (first != null)
            {
                first.Name += " (renamed)";
                db.EntryUpdate(first);
            }
            Print("renamed");

            Console.WriteLine("search 'renamed': " + string.Join(", ", db.GetSearch<Person, string>(p => p.Name.Contains("renamed"), p => p.Name)));

            var last = db.GetAll<Person>().LastOrDefault();
            if (last != null)
                db.EntryDelete(last);
            Print("deleted");

            db.EntryAdd(new object(), e => Console.WriteLine("error:" + e.ErrorDetailString));
        }
    }
}
