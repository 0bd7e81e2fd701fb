using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using Xunit;
using Z.BulkOperations;

namespace Z.EntityFramework.Extensions.Tests
{
    public class WheelSize
    {
        public int Diameter { get; set; }
        public int Width { get; set; }
    }

    public class Wheel
    {
        public int Id { get; set; }
        [Column("wheel_name")]
        public string Name { get; set; }
        public WheelSize Size { get; set; }
    }

    public class Component
    {
        public int Id { get; set; }
        public string Serial { get; set; }
    }

    /// <summary>Table per type: an axle's row in zd_axles takes the key of its row in zd_components.</summary>
    public class Axle : Component
    {
        public int Length { get; set; }
    }

    public class Depot
    {
        public int Id { get; set; }
        public ICollection<Box> Boxes { get; set; }
    }

    /// <summary>Its depot is an independent association that only the depot navigates: the column Depot_Id.</summary>
    public class Box
    {
        public int Id { get; set; }
        public string Label { get; set; }
    }

    /// <summary>Table per hierarchy: trucks and other vehicles share zd_vehicles; a row version guards updates.</summary>
    public class Vehicle
    {
        public int Id { get; set; }
        public string Name { get; set; }
        [Timestamp]
        public byte[] Version { get; set; }
    }

    public class Truck : Vehicle
    {
        public int Load { get; set; }
    }

    /// <summary>A Code First context on a PostgreSQL or MySQL connection (see ShopConfiguration).</summary>
    [DbConfigurationType(typeof(ShopConfiguration))]
    public class DepotContext : DbContext
    {
        static DepotContext()
        {
            Database.SetInitializer<DepotContext>(null);
        }

        public DepotContext(DbConnection connection) : base(connection, false)
        {
        }

        public DbSet<Shop> Shops { get; set; }
        public DbSet<Wheel> Wheels { get; set; }
        public DbSet<Component> Components { get; set; }
        public DbSet<Depot> Depots { get; set; }
        public DbSet<Box> Boxes { get; set; }
        public DbSet<Vehicle> Vehicles { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("public");
            modelBuilder.Entity<Shop>().ToTable("zd_shops");
            modelBuilder.Entity<Wheel>().ToTable("zd_wheels");
            modelBuilder.Entity<Component>().ToTable("zd_components");
            modelBuilder.Entity<Axle>().ToTable("zd_axles");
            modelBuilder.Entity<Depot>().ToTable("zd_depots");
            modelBuilder.Entity<Box>().ToTable("zd_boxes");
            modelBuilder.Entity<Vehicle>().ToTable("zd_vehicles");
        }
    }

    /// <summary>
    /// The bulk operations of a DbContext: the operation that the context's model configures (table,
    /// columns, keys, identity output) is refused by the licence, then its actions run on the server
    /// (PostgreSQL as in PostgreSqlServerTests, MariaDB or MySQL as in MySqlServerTests).
    /// </summary>
    public class DbContextPathTests
    {
        private static string[] Rows(DbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                return rows.ToArray();
            }
        }

        /// <summary>Runs a context's bulk method, refused by the licence, then the actions of its operation.</summary>
        private static void RunRefused<T>(Action<Action<EntityBulkOperation<T>>> run) where T : class
        {
            EntityBulkOperation<T> operation = null;
            Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => run(o => operation = o)).Message);
            operation.Executor.ExecuteActions(operation.Executor.CreateActions());
        }

        /// <summary>The level of a TPT hierarchy that the refusal kept the context from reaching.</summary>
        private static void RunLevel(DepotContext context, List<Component> items, Type level, Action<EntityBulkOperation<Component>, List<Component>> run)
        {
            var operation = new EntityBulkOperation<Component>(context);
            Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => run(operation, items.Where(level.IsInstanceOfType).ToList())).Message);
            operation.Executor.ExecuteActions(operation.Executor.CreateActions());
        }

        [Fact]
        public void Bulk_merge_of_a_TPT_type_inserts_the_new_derived_row_under_the_identity_of_its_base_row()
        {
            using (var connection = PostgreSqlServerTests.Open("zd_axles", "(\"Id\" int PRIMARY KEY, \"Length\" int NOT NULL)"))
            using (PostgreSqlServerTests.Open("zd_components", "(\"Id\" serial PRIMARY KEY, \"Serial\" text NULL); INSERT INTO zd_components (\"Serial\") VALUES ('a1'); INSERT INTO zd_axles VALUES (1, 1000)"))
            using (var context = new DepotContext(connection))
            {
                var axles = new List<Component> { new Axle { Id = 1, Serial = "A1", Length = 1100 }, new Axle { Serial = "a2", Length = 2000 } };

                RunRefused<Component>(options => context.BulkMerge(axles, options));
                RunLevel(context, axles, typeof(Axle), (operation, level) => BulkOperationHelper.BulkMergeInternal(operation, context, level, true, typeof(Axle)));

                Assert.Equal(new[] { 1, 2 }, axles.Select(a => a.Id));
                Assert.Equal(new[] { "1 A1", "2 a2" }, Rows(connection, "SELECT * FROM zd_components ORDER BY 1"));
                Assert.Equal(new[] { "1 1100", "2 2000" }, Rows(connection, "SELECT * FROM zd_axles ORDER BY 1"));
            }
        }

        [Fact]
        public void Bulk_delete_of_a_TPT_type_removes_the_derived_row_before_the_base_row()
        {
            using (var connection = PostgreSqlServerTests.Open("zd_axles", "(\"Id\" int PRIMARY KEY, \"Length\" int NOT NULL)"))
            using (PostgreSqlServerTests.Open("zd_components", "(\"Id\" serial PRIMARY KEY, \"Serial\" text NULL); INSERT INTO zd_components (\"Serial\") VALUES ('a1'), ('a2'); INSERT INTO zd_axles VALUES (1, 1000), (2, 2000); ALTER TABLE zd_axles ADD FOREIGN KEY (\"Id\") REFERENCES zd_components"))
            using (var context = new DepotContext(connection))
            {
                var axles = new List<Component> { new Axle { Id = 2 } };

                RunRefused<Component>(options => context.BulkDelete(axles, options));
                RunLevel(context, axles, typeof(Component), (operation, level) => BulkOperationHelper.BulkDeleteInternal(operation, context, level, true, null, "Component"));

                Assert.Equal(new[] { "1 a1" }, Rows(connection, "SELECT * FROM zd_components ORDER BY 1"));
                Assert.Equal(new[] { "1 1000" }, Rows(connection, "SELECT * FROM zd_axles ORDER BY 1"));
            }
        }

        [Fact]
        public void Bulk_update_with_a_column_input_expression_sets_only_the_columns_it_names_through_the_model_mapping()
        {
            using (var connection = PostgreSqlServerTests.Open("zd_wheels", "(\"Id\" serial PRIMARY KEY, wheel_name text NULL, \"Size_Diameter\" int NOT NULL, \"Size_Width\" int NOT NULL); INSERT INTO zd_wheels (wheel_name, \"Size_Diameter\", \"Size_Width\") VALUES ('w1', 900, 130), ('w2', 920, 135)"))
            using (var context = new DepotContext(connection))
            {
                var wheels = new List<Wheel> { new Wheel { Id = 2, Name = "W2", Size = new WheelSize { Diameter = 840, Width = 140 } } };

                RunRefused<Wheel>(options => context.BulkUpdate(wheels, o => { o.ColumnInputExpression = x => new { x.Id, x.Size.Diameter }; options(o); }));

                Assert.Equal(new[] { "1 w1 900 130", "2 w2 840 135" }, Rows(connection, "SELECT * FROM zd_wheels ORDER BY 1"));
            }
        }

        [Fact]
        public void Bulk_update_of_a_TPH_type_with_concurrency_stages_the_row_version_once_and_reads_it_back()
        {
            using (var connection = PostgreSqlServerTests.Open("zd_vehicles", "(\"Id\" serial PRIMARY KEY, \"Name\" text NULL, \"Version\" bytea NULL, \"Load\" int NULL, \"Discriminator\" text NOT NULL)"))
            using (var context = new DepotContext(connection))
            {
                var trucks = new List<Vehicle> { new Truck { Id = 1, Name = "T1", Version = new byte[] { 1 }, Load = 6 } };
                EntityBulkOperation<Vehicle> operation = null;

                Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => context.BulkUpdate(trucks, o => { o.AllowConcurrency = true; operation = o; })).Message);

                Assert.Equal(new[] { "Version" }, operation.Config.ConcurrencyColumns.Select(c => c.ColumnName));
                Assert.Single(operation.Config.StagingColumns, c => c.ColumnName == "Version");
                Assert.Contains(operation.Config.OutputColumns, c => c.ColumnName == "Version");
            }
        }

        [Fact]
        public void Bulk_synchronize_merges_the_entities_and_deletes_the_rows_missing_from_them()
        {
            using (var connection = PostgreSqlServerTests.Open("zd_shops", "(\"Id\" serial PRIMARY KEY, \"Name\" text NULL, \"Rate\" numeric NOT NULL); INSERT INTO zd_shops (\"Name\", \"Rate\") VALUES ('one', 1), ('two', 2), ('three', 3)"))
            using (var context = new DepotContext(connection))
            {
                var shops = new List<Shop> { new Shop { Id = 2, Name = "TWO", Rate = 20 }, new Shop { Name = "new", Rate = 4 } };

                RunRefused<Shop>(options => context.BulkSynchronize(shops, options));

                Assert.Equal(new[] { "2 TWO 20", "4 new 4" }, Rows(connection, "SELECT * FROM zd_shops ORDER BY 1"));
                Assert.Equal(4, shops[1].Id);
            }
        }

        [Fact]
        public void Bulk_delete_in_parallel_mode_deletes_only_the_given_entities()
        {
            using (var connection = PostgreSqlServerTests.Open("zd_shops", "(\"Id\" serial PRIMARY KEY, \"Name\" text NULL, \"Rate\" numeric NOT NULL); INSERT INTO zd_shops (\"Name\", \"Rate\") VALUES ('one', 1), ('two', 2), ('three', 3)"))
            using (var context = new DepotContext(connection))
            {
                var shops = new List<Shop> { new Shop { Id = 2, Name = "two", Rate = 2 } };

                RunRefused<Shop>(options => context.BulkDelete(shops, o => { o.IsParallel = true; options(o); }));

                Assert.Equal(new[] { "1 one 1", "3 three 3" }, Rows(connection, "SELECT * FROM zd_shops ORDER BY 1"));
            }
        }

        [Fact]
        public void Bulk_insert_on_MySQL_writes_the_key_of_an_independent_association_and_returns_each_identity_in_batches()
        {
            using (var connection = MySqlServerTests.Open("zd_boxes", null, "(Id int AUTO_INCREMENT PRIMARY KEY, Label varchar(50) NULL, Depot_Id int NULL)"))
            using (var context = new DepotContext(connection))
            {
                var depot = new Depot { Id = 7, Boxes = new List<Box>() };
                context.Depots.Attach(depot);
                var boxes = new List<Box> { new Box { Label = "a" }, new Box { Label = "b" } };
                depot.Boxes.Add(boxes[0]);
                context.Boxes.Add(boxes[1]);

                RunRefused<Box>(options => context.BulkInsert(boxes, o => { o.BatchSize = 1; options(o); }));

                Assert.Equal(new[] { 1, 2 }, boxes.Select(b => b.Id));
                Assert.Equal(new[] { "1 a 7", "2 b " }, Rows(connection, "SELECT * FROM zd_boxes ORDER BY 1"));
            }
        }
    }
}
