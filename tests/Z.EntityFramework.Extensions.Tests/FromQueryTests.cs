using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>
    /// DeleteFromQuery and UpdateFromQuery on the code-first ShopContext (SQL Server metadata, a
    /// connection that is never opened): the SQL they send, and the licence refusal before it.
    /// </summary>
    public class FromQueryTests
    {
        [Fact]
        public void UpdateFromQuery_sends_constants_as_parameters_and_takes_row_values_from_the_query()
        {
            using (var context = new ShopContext())
            {
                var commands = new UpdateQueryExecutor().CreateCommands(context, context.Shops.Where(s => s.Name == null), x => new Shop { Name = "Axle shop", Rate = x.Rate * 2 });

                var command = Assert.Single(commands);
                var sql = command.CommandText.Replace("\r", "");
                Assert.StartsWith("UPDATE A\nSET A.[Name] = @zzz_BatchUpdate_0,\n    A.[Rate] = B.[zzz_0]\nFROM [dbo].[Shops] AS A\nINNER JOIN ( SELECT", sql);
                Assert.Contains("[Extent1].[Rate] * cast(2 as decimal(18)) AS [C1]", sql);
                // The query's SQL selects the key before the computed value: B's columns are named
                // by the positions the query reads them from.
                Assert.EndsWith("WHERE [Extent1].[Name] IS NULL ) AS B ([zzz_1], [zzz_0]) ON A.[Id] = B.[zzz_1]", sql);
                Assert.Equal("Axle shop", command.Parameters["@zzz_BatchUpdate_0"].Value);
            }
        }

        [Fact]
        public void An_update_expression_keeps_a_nested_value_that_reads_the_row_as_an_expression()
        {
            System.Linq.Expressions.Expression<Func<Wheel, Wheel>> update = x => new Wheel { Name = "w", Size = new WheelSize { Width = x.Size.Width + 5 } };
            var values = new Dictionary<string, object>();

            new BulkOperationExecutor().CollectUpdateColumns(values, typeof(Wheel), (System.Linq.Expressions.MemberInitExpression)update.Body);

            Assert.Equal("w", values["Name"]);
            Assert.IsAssignableFrom<System.Linq.Expressions.BinaryExpression>(values["Size_Width"]);
        }

        [Fact]
        public void DeleteFromQuery_deletes_in_batches_unless_the_query_takes_a_page()
        {
            using (var context = new ShopContext())
            {
                bool isBatched;
                var sql = new DeleteQueryExecutor().CreateCommand(context, context.Shops.Where(s => s.Id > 3).OrderBy(s => s.Name), out isBatched).CommandText.Replace("\r", "");
                Assert.True(isBatched);
                Assert.StartsWith("DELETE TOP (4000) A\nFROM [dbo].[Shops] AS A\nINNER JOIN ( SELECT", sql);
                // SQL Server takes an ORDER BY in a derived table only with OFFSET or TOP.
                Assert.EndsWith("ORDER BY [Extent1].[Name] ASC OFFSET 0 ROWS ) AS B ([zzz_0]) ON A.[Id] = B.[zzz_0]", sql);

                sql = new DeleteQueryExecutor().CreateCommand(context, context.Shops.OrderBy(s => s.Name).Take(10), out isBatched).CommandText;
                Assert.False(isBatched);
                Assert.StartsWith("DELETE A\n", sql);
                Assert.DoesNotContain("OFFSET", sql);
            }
        }

        [Fact]
        public void Query_rows_whose_fields_differ_only_in_the_type_argument_of_a_nullable_get_their_own_row_types()
        {
            var asInt = AnonymousTypeFactory.CreateMemberInitExpression(new List<Tuple<string, System.Linq.Expressions.Expression>> { Tuple.Create("Rate", (System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Constant(1, typeof(int?))) });
            var asLong = AnonymousTypeFactory.CreateMemberInitExpression(new List<Tuple<string, System.Linq.Expressions.Expression>> { Tuple.Create("Rate", (System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Constant(1L, typeof(long?))) });

            Assert.Equal(typeof(int?), asInt.Type.GetField("Rate").FieldType);
            Assert.Equal(typeof(long?), asLong.Type.GetField("Rate").FieldType);
        }

        [Fact]
        public void Without_a_licence_BulkSaveChanges_and_UpdateFromQuery_are_refused_before_the_database_is_reached()
        {
            using (var context = new ShopContext())
            {
                context.Shops.Add(new Shop { Name = "Bearing shop" });

                // Reaching the database would fail otherwise (its server doesn't exist): the licence
                // refusal comes first.
                var refused = Assert.Throws<Exception>(() => context.BulkSaveChanges(true, options => options.Log = s => { }));
                Assert.Contains("icense", refused.Message);

                refused = Assert.Throws<Exception>(() => context.Shops.Where(s => s.Name == null).UpdateFromQuery(x => new Shop { Rate = 0 }));
                Assert.Contains("icense", refused.Message);
            }
        }
    }
}
