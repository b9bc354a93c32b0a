/*
 * Rebuilds the stored table-layout records from the Entity Framework model of the system database.
 * GenerateTableLayoutAsync first calls GenerateDataDictionary, which walks each entity type mapped
 * to a table and derives each column's name, type, nullability, comment, unique group and order.
 * Then, table by table, it creates or updates the TableLayout row found by table name, replaces
 * all of that row's TableLayoutDetail rows, and saves. Column comments that the model lacks come
 * from the translation service.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Text.Json.Nodes;
using Evrerel.Api.Models;
using Evrerel.Models.Core;
using Evrerel.Store.System;
using Evrerel.Translation;

namespace Evrerel.Api.Services
{
    public class TableLayoutService(ISystemDbStore systemDb, ITranslationService translationService) : ITableLayoutService
    {
        private readonly ISystemDbStore db = systemDb;
        private readonly ITranslationService translation= translationService;

        public async Task GenerateTableLayoutAsync(string userId, string systemCatalogId)
        {
            var tableLayout = GenerateDataDictionary();
            if (tableLayout?.Count > 0)
            {
                foreach(var item in tableLayout)
                {
                    // Matching is by table name only, so an existing layout keeps its original
                    // SystemCatalogId even when a different catalog id is passed.
                    var tl= db.TableLayouts.FirstOrDefault(f=>f.TableName== item.TableName);
                    if(tl==null)
                    {
                        tl = new TableLayout()
                        {
                            SystemCatalogId = systemCatalogId
                        };
                        tl.CreateUser = userId;
                        tl.TableName = item.TableName;
                        tl.TableDescription = item.Comment;
                        db.TableLayouts.Add(tl);
                    }
                    else
                    {
                        // ExecuteDeleteAsync runs its DELETE at once in the database, outside the
                        // change tracker, so the old details are gone before the new ones are
                        // added and saved.
                        await db.TableLayoutDetails.Where(f=>f.TableLayoutId==tl.Id).ExecuteDeleteAsync();
                        // Audit fields change only when the comment differs, so an unchanged table
                        // keeps its UpdateTime.
                        if(tl.TableDescription!=item.Comment)
                        {
                            tl.TableDescription = item.Comment;
                            tl.UpdateUser = userId;
                            tl.UpdateTime = DateTimeOffset.Now;
                            db.TableLayouts.Update(tl);
                        }
                    }
                    var tlds = new List<TableLayoutDetail>(); // 明细集合
                    foreach (var col in item.Columns)
                    {
                        var tld = new TableLayoutDetail()
                        {
                            TableLayoutId = tl.Id,
                            ColName = col.Name,
                            Description = col.Comment,
                            ColOrder = col.Order,
                            ColType = col.DataType,
                            IsPrimaryKey = col.IsPrimaryKey,
                            AllowNull = col.IsNullable,
                        };
                        tld.CreateUser = userId;
                        tld.UniqueGroup=col.UniqueGroup;
                        tlds.Add(tld);
                    }
                    db.TableLayoutDetails.AddRange(tlds);
                    // Saving once per table commits each table separately; a failure stops the
                    // loop with earlier tables already stored.
                    await db.SaveChangesAsync();
                }

            }
        }
        private List<TableInfo> GenerateDataDictionary()
        {
            // The design-time model is used because it keeps annotations such as comments that the
            // runtime model may omit.
            var designTimeModel = db.Database.GetService<IDesignTimeModel>();
            var model = designTimeModel.Model;
            var tables = new List<TableInfo>();

            foreach (var entityType in model.GetEntityTypes())
            {
                var viewName = entityType.GetViewName();
                if (viewName != null)
                {
                    continue; // Skip views
                }
                var tableName = entityType.GetTableName();
                if (tableName == null)
                {
                    continue; // Not mapped to a table
                }
                var schemaName = entityType.GetSchema();
                var tableId = StoreObjectIdentifier.Table(tableName, schemaName);
                // 分析所有唯一组（主键 + 所有 unique index）
                var propertyToGroup = new Dictionary<IProperty, int>();
                int groupCounter = 1;

                // 主键作为 Group 1（如果存在）
                var primaryKey = entityType.FindPrimaryKey();
                // Primary key columns share group 1 when a key exists; without a key the first
                // unique index takes 1.
                if (primaryKey != null)
                {
                    foreach (var property in primaryKey.Properties)
                        propertyToGroup[property] = groupCounter;
                    groupCounter++;
                }

                // 其他 unique indexes
                foreach (var index in entityType.GetIndexes().Where(i => i.IsUnique))
                {
                    // Assign only properties not yet in a group
                    foreach (var property in index.Properties)
                    {
                        // A column in several unique indexes keeps the first group it was given.
                        if (!propertyToGroup.ContainsKey(property))
                            propertyToGroup[property] = groupCounter;
                    }
                    // The counter advances for each unique index even when all its columns were
                    // already grouped, so numbers can skip: key (Id) is 1, unique (Code) is 2,
                    // unique (Id) uses up 3 while Id stays 1, and the next index gets 4.
                    groupCounter++;
                }



                var tableComment = entityType.GetComment() ?? "无";

                var columns = new List<ColumnInfo>();

                // Key columns come first, then other unique-group columns, then the rest, each
                // band sorted by property name; e.g. Id, Code, CreateTime, Memo when Id is the key
                // and Code is unique.
                var propertiesOrdered=entityType.GetProperties()
                    .OrderByDescending(p => p.IsPrimaryKey())
                    .ThenByDescending(p => propertyToGroup.ContainsKey(p))
                    .ThenBy(p => p.Name) // Order by name for consistency
                    .ToList();
                for (int i=0;i< propertiesOrdered.Count;i++)
                {
                    var property = propertiesOrdered[i];
                    var columnName = property.GetColumnName(tableId);
                    // A missing property comment is looked up under the key TableLayout.<column
                    // name>, e.g. TableLayout.Code.
                    var columnComment = property.GetComment() ?? translation.Translate($"TableLayout.{columnName}");
                    var isPrimaryKey = property.IsPrimaryKey();
                    var columnType = property.GetColumnType(tableId);
                    var isNullable = property.IsColumnNullable(tableId);
                    // Order is the 1-based position in the sorted list, so the sort above decides
                    // the stored column order.
                    var order = i + 1;
                    // Group numbers start at 1, so 0 only means the property is in no key or
                    // unique index, and such properties get a null group.
                    var groupId = propertyToGroup.GetValueOrDefault(property, 0) != 0 ? (int?)propertyToGroup[property] : null;
                   columns.Add(new ColumnInfo
                    {
                        Name = columnName,
                        Comment = columnComment,
                        DataType = columnType,
                        IsPrimaryKey = isPrimaryKey,
                        IsNullable = isNullable,
                        UniqueGroup = groupId,
                        Order = order
                    });
                }
                // Columns are already built in Order sequence, so the final sort keeps them as
                // they are.
                tables.Add(new TableInfo
                {
                    TableName = tableName,
                    Comment = tableComment,
                    Columns = columns.OrderBy(c => c.Order).ToList()
                });
            }
            return tables;
        }

    }
}
