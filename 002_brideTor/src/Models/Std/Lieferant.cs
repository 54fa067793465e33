/*
 * Maps rows of std.lieferanten, with id as key and name, for the SimpleCRUD extensions.
 */
using Dapper;

namespace brideTor.Models.Std {
   [Table("lieferanten", Schema = "std")]
   public class Lieferant {
      [Column("id")]
      [Key]
      public long Id { get; set; }

      [Column("name")]
      public string Name { get; set; }
   }
}
