// Stand-in for the Dapper.SimpleCRUD package, which the package registry does not serve.
// Own code over the real Dapper package, holding only the members this program calls: the mapping
// attributes and Get, GetList, Insert and Update on a connection. Columns are read as the names of
// the [Column] attributes and handed to Dapper under the property names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Dapper
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Schema { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyAttribute : Attribute
    {
        public ReadOnlyAttribute(bool isReadOnly) { IsReadOnly = isReadOnly; }
        public bool IsReadOnly { get; }
    }

    public static class SimpleCRUD
    {
        public static T Get<T>(this IDbConnection connection, object id)
        {
            return connection.Query<T>($"{Select<T>()} WHERE {Spalte(Schluessel<T>())} = @id", new { id }).FirstOrDefault();
        }

        public static IEnumerable<T> GetList<T>(this IDbConnection connection)
        {
            return connection.GetList<T>("");
        }

        /// <summary>
        /// The conditions are SQL appended to the select, e.g. "order by name".
        /// </summary>
        public static IEnumerable<T> GetList<T>(this IDbConnection connection, string conditions)
        {
            return connection.Query<T>($"{Select<T>()} {conditions}");
        }

        /// <summary>
        /// Inserts all writable columns but the key and returns the key the database gave.
        /// </summary>
        public static long? Insert<T>(this IDbConnection connection, T entity)
        {
            var spalten = Beschreibbar<T>().Where(p => p.GetCustomAttribute<KeyAttribute>() == null).ToList();
            return connection.ExecuteScalar<long?>($"INSERT INTO {Tabelle<T>()} ({string.Join(", ", spalten.Select(Spalte))}) " +
                $"VALUES ({string.Join(", ", spalten.Select(p => "@" + p.Name))}) RETURNING {Spalte(Schluessel<T>())}", entity);
        }

        /// <summary>
        /// Writes all writable columns of the row with the entity's key; returns the rows changed.
        /// </summary>
        public static int Update<T>(this IDbConnection connection, T entity)
        {
            var schluessel = Schluessel<T>();
            var spalten = Beschreibbar<T>().Where(p => p != schluessel);
            return connection.Execute($"UPDATE {Tabelle<T>()} SET {string.Join(", ", spalten.Select(p => Spalte(p) + " = @" + p.Name))} " +
                $"WHERE {Spalte(schluessel)} = @{schluessel.Name}", entity);
        }

        private static string Select<T>()
        {
            return $"SELECT {string.Join(", ", Spalten<T>().Select(p => Spalte(p) + " AS \"" + p.Name + "\""))} FROM {Tabelle<T>()}";
        }

        private static string Tabelle<T>()
        {
            var table = typeof(T).GetCustomAttribute<TableAttribute>();
            return table.Schema == null ? table.Name : table.Schema + "." + table.Name;
        }

        private static IEnumerable<PropertyInfo> Spalten<T>()
        {
            return typeof(T).GetProperties().Where(p => p.GetCustomAttribute<ColumnAttribute>() != null);
        }

        private static IEnumerable<PropertyInfo> Beschreibbar<T>()
        {
            return Spalten<T>().Where(p => p.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly != true);
        }

        private static PropertyInfo Schluessel<T>()
        {
            return Spalten<T>().First(p => p.GetCustomAttribute<KeyAttribute>() != null);
        }

        private static string Spalte(PropertyInfo property)
        {
            return property.GetCustomAttribute<ColumnAttribute>().Name;
        }
    }
}
