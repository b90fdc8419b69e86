/*
 * Reads and writes units with their channels, and tags with their config and data rows, through
 * MainConnection inside delegates passed to Run. Every public method follows the same pattern: it
 * logs start and finish at Trace (Debug for DeleteSingleTag), does its database work in the
 * delegate, and logs any escaping exception at Warning before rethrowing it. GetAllTags joins
 * tagConfig and tagData rows in memory and attaches subtags to their main tag.
 * AddOrUpdateTagConfig upserts config rows first to obtain ids, then upserts data rows keyed by
 * those ids, writing ids and timestamps back onto the passed Tag objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DynamicData;
using LinqToDB;
using LinqToDB.Data;
using Microsoft.Extensions.Logging;
using Galvotra.Aspects;
using Galvotra.Diagnostics;
using Galvotra.Tags;

namespace Galvotra.Db;

public partial class Database : IHubDataSource, IDisposable, IDiagnosticHistoryDataSource, IDiagnosticRunDataSource, IDiagnosticRunQueryDataSource, IDiagnosticRunCleanupDataSource, IDiagnosisParameterDataSource, IDiagnosisParameterImportDataSource
{
	/// <summary>
	/// Returns (null, null) when no unit row matches; when a unit exists, Channels is a list,
	/// possibly empty. The one parameter is bound to $1 in both queries.
	/// </summary>
	[Log(false)]
	public (UnitRecord Unit, IList<UnitChannelRecord>? Channels) GetUnit(int unitId)
	{
		ILogger log = logger;
		LogLevel level = LogLevel.Trace;
		bool isEnabled = log.IsEnabled(level);
		string prefix = "Database.GetUnit: ";
		if (isEnabled)
		{
			log.Log(level, prefix + " started.");
		}
		try
		{
			UnitRecord unit = null;
			IList<UnitChannelRecord> channels = null;
			DataParameter param = new DataParameter
			{
				Value = unitId
			};
			Run(true, delegate
			{
				unit = MainConnection.Query<UnitRecord>("SELECT * FROM \"unit\" WHERE id = $1", param).FirstOrDefault();
				// The channel query is skipped for a missing unit, so callers see null Channels
				// rather than an empty list.
				if (unit != null)
				{
					channels = MainConnection.Query<UnitChannelRecord>("SELECT * FROM \"unitChannel\" WHERE uid = $1", param).ToList();
				}
			}, false);
			(UnitRecord, IList<UnitChannelRecord>) result = (unit, channels);
			if (isEnabled)
			{
				log.Log(level, prefix + " finished.");
			}
			return result;
		}
		catch (Exception exception) when (log.IsEnabled(LogLevel.Warning))
		{
			// Reached only when Warning logging is enabled, because of the exception filter;
			// otherwise the exception passes through unlogged. The bare throw keeps the original
			// stack trace.
			log.Log(LogLevel.Warning, exception, prefix + " failed");
			throw;
		}
	}

	/// <summary>
	/// Inserts the unit and then each channel inside one transaction, so channels are only
	/// committed together with their unit. The returned unit and channels are new records carrying
	/// the generated id; the caller's inputs are unchanged.
	/// </summary>
	[Log(false)]
	public (UnitRecord Unit, IEnumerable<UnitChannelRecord> Channels) CreateUnitWithChannels(UnitRecord unit, IEnumerable<UnitChannelRecord> channels)
	{
		ILogger log = logger;
		LogLevel level = LogLevel.Trace;
		bool isEnabled = log.IsEnabled(level);
		string prefix = "Database.CreateUnitWithChannels: ";
		if (isEnabled)
		{
			log.Log(level, prefix + " started.");
		}
		try
		{
			// Count() enumerates channels once here and the loop enumerates them again, so a lazy
			// sequence is evaluated twice.
			List<UnitChannelRecord> updatedChannels = new List<UnitChannelRecord>(channels.Count());
			Run(true, delegate
			{
				using (DataConnectionTransaction transaction = MainConnection.BeginTransaction())
				{
					// Reassigning the captured parameter makes the returned tuple carry the
					// generated Id.
					unit = unit with
					{
						Id = MainConnection.InsertWithInt32Identity(unit, "unit")
					};
					foreach (UnitChannelRecord channel in channels)
					{
						// Each channel is stored under the new unit's id; the input records keep
						// their old values.
						UnitChannelRecord unitChannel = channel with
						{
							Uid = unit.Id
						};
						MainConnection.Insert(unitChannel);
						updatedChannels.Add(unitChannel);
					}
					// If any insert throws, the using block disposes the transaction without
					// reaching Commit, so none of these inserts is committed.
					transaction.Commit();
				}
			}, false);
			(UnitRecord, IEnumerable<UnitChannelRecord>) result = (unit, updatedChannels);
			if (isEnabled)
			{
				log.Log(level, prefix + " finished.");
			}
			return result;
		}
		catch (Exception exception) when (log.IsEnabled(LogLevel.Warning))
		{
			log.Log(LogLevel.Warning, exception, prefix + " failed");
			throw;
		}
	}

	[Log(false)]
	public Dictionary<TagKey, Tag> GetAllTags()
	{
		ILogger log = logger;
		LogLevel level = LogLevel.Trace;
		bool isEnabled = log.IsEnabled(level);
		string prefix = "Database.GetAllTags: ";
		if (isEnabled)
		{
			log.Log(level, prefix + " started.");
		}
		try
		{
			// Config rows are indexed by id so that each data row can find its config row, which
			// shares the same id.
			Dictionary<int, TagConfigRecord> tagConfigs = new Dictionary<int, TagConfigRecord>();
			IEnumerable<TagDataRecord> tagData = Array.Empty<TagDataRecord>();
			Dictionary<MainTagKey, Dictionary<TagCategory, Tag>> tags = new Dictionary<MainTagKey, Dictionary<TagCategory, Tag>>();
			// Counts every data row, including skipped ones, and is used only as the result
			// dictionary's capacity.
			int? count = 0;
			Run(true, delegate
			{
				tagConfigs = MainConnection.Query<TagConfigRecord>("SELECT * FROM \"tagConfig\" ").ToDictionary((TagConfigRecord tc) => tc.Id);
				tagData = MainConnection.Query<TagDataRecord>("SELECT * FROM \"tagData\" ");
				tags.EnsureCapacity(tagConfigs.Count);
				foreach (TagDataRecord item in tagData)
				{
					count++;
					// Every tagData row needs a tagConfig row with the same id, or the indexer
					// throws KeyNotFoundException out of the method. Config rows without a data
					// row never become tags, because the loop runs over data rows.
					TagConfigRecord tagConfigRecord = tagConfigs[item.Id];
					TagCategory category = EnumLikeBase<TagCategory>.LookupById(tagConfigRecord.TagCategoryId);
					// Rows with an unknown category or value type id are logged and skipped rather
					// than failing the whole load.
					if (category == null)
					{
						logger.LogError("GetAllTags(): Ignoring tag {TagId} due to unknown tag group ID {GroupId}", tagConfigRecord.Id, tagConfigRecord.TagCategoryId);
						continue;
					}
					TagValueType valueType = EnumLikeBase<TagValueType>.LookupById(tagConfigRecord.ValueTypeId);
					if (valueType == null)
					{
						logger.LogError("GetAllTags(): Ignoring tag {TagId} due to unknown tag value type ID {ValTypeID}", tagConfigRecord.Id, tagConfigRecord.ValueTypeId);
						continue;
					}
					Tag tag = Tag.Create(tagConfigRecord.DeviceId, tagConfigRecord.Uid, tagConfigRecord.Addr, category, tagConfigRecord.Label, valueType);
					tag.Id = tagConfigRecord.Id;
					tag.ConfigLastUpdatedAt = tagConfigRecord.LastUpdatedAt;
					tag.DataLastUpdatedAt = item.LastUpdatedAt;
					try
					{
						// A stored null stays null. An ArgumentException from conversion leaves
						// the tag with a null value; other exception types propagate.
						tag.Value = ((item.Value == null) ? null : tag.ValueType.ConvertFromString(item.Value));
					}
					catch (ArgumentException ex)
					{
						tag.Value = null;
						logger.LogError("Invalid value for tag '{key}' of '{type}' type: {msg}", tag.Key, tag.ValueType.Code, ex.Message);
					}
					// Tags are grouped by MainKey and then by Category. A second tag with the same
					// category under the same main key makes Add throw.
					if (!tags.TryGetValue(tag.MainKey, out var categoryTags))
					{
						categoryTags = new Dictionary<TagCategory, Tag>
						{
							{
								tag.Category,
								tag
							}
						};
						tags.Add(tag.MainKey, categoryTags);
					}
					else
					{
						categoryTags.Add(tag.Category, tag);
					}
				}
			}, false);
			Dictionary<TagKey, Tag> result = new Dictionary<TagKey, Tag>(count.Value);
			foreach (KeyValuePair<MainTagKey, Dictionary<TagCategory, Tag>> group in tags)
			{
				Dictionary<TagCategory, Tag> groupTags = group.Value;
				foreach (Tag groupTag in groupTags.Values)
				{
					// Every tag, main or subtag, goes into the result under its full Key, even in
					// groups that end up with no main tag.
					result.Add(groupTag.Key, groupTag);
				}
				IEnumerable<MainTag> mainTags = groupTags.Values.OfType<MainTag>();
				MainTag mainTag = mainTags.FirstOrDefault();
				// Subtags of a group without a main tag remain in the result but are attached to
				// nothing.
				if (mainTag == null)
				{
					logger.LogWarning("No main tag for {key}, while having subtags", group.Key);
					continue;
				}
				if (mainTags.Count() > 1)
				{
					logger.LogWarning("More than one main tag for {key}, using the '{cat}' one", group.Key, mainTag.Category.Code);
				}
				// All subtags of the group are added to the first main tag's Subtags cache; any
				// further main tags get none.
				mainTag.Subtags.AddOrUpdate(groupTags.Values.OfType<Subtag>());
			}
			if (isEnabled)
			{
				log.Log(level, prefix + " finished.");
			}
			return result;
		}
		catch (Exception exception) when (log.IsEnabled(LogLevel.Warning))
		{
			log.Log(LogLevel.Warning, exception, prefix + " failed");
			throw;
		}
	}

	[LogDebug(true)]
	public void DeleteSingleTag(TagKey tagKey)
	{
		ILogger log = logger;
		LogLevel level = LogLevel.Debug;
		bool isEnabled = log.IsEnabled(level);
		string prefix = $"Database.DeleteSingleTag(tagKey={{{tagKey}}})";
		if (isEnabled)
		{
			log.Log(level, prefix + " started.");
		}
		try
		{
			string sql = "DELETE FROM \"tagConfig\" WHERE \"deviceId\" = $1 AND uid = $2 AND addr = $3 AND \"tagGroupId\" = $4";
			// Array order must match the placeholders: device id $1, uid $2, addr $3, category id
			// $4.
			DataParameter[] dbParams = new DataParameter[4]
			{
				new DataParameter
				{
					Value = tagKey.DeviceId
				},
				new DataParameter
				{
					Value = tagKey.Uid
				},
				new DataParameter
				{
					Value = tagKey.Addr
				},
				new DataParameter
				{
					Value = tagKey.Category.Id
				}
			};
			Run(false, delegate
			{
				MainConnection.Execute(sql, dbParams);
			}, false);
			if (isEnabled)
			{
				log.Log(level, prefix + " finished.");
			}
		}
		catch (Exception exception) when (log.IsEnabled(LogLevel.Warning))
		{
			log.Log(LogLevel.Warning, exception, prefix + " failed");
			throw;
		}
	}

	[Log(false)]
	public void DeleteTags(IReadOnlyCollection<TagKey> tagKeys)
	{
		ILogger log = logger;
		LogLevel level = LogLevel.Trace;
		bool isEnabled = log.IsEnabled(level);
		string prefix = "Database.DeleteTags: ";
		if (isEnabled)
		{
			log.Log(level, prefix + " started.");
		}
		try
		{
			StringBuilder sqlBuilder = new StringBuilder("DELETE FROM \"tagConfig\"\nWHERE (\"deviceId\", uid, addr, \"tagGroupId\") IN (", 50 + 20 * tagKeys.Count);
			DataParameter[] dbParams = new DataParameter[4 * tagKeys.Count];
			int paramNum = 0;
			foreach (TagKey tagKey in tagKeys)
			{
				// Each key takes the next four placeholders: the first key writes ($1, $2, $3,
				// $4), the second ($5, $6, $7, $8), each line ending in a comma and a newline.
				sqlBuilder.AppendLine($"(${paramNum + 1}, ${paramNum + 2}, ${paramNum + 3}, ${paramNum + 4}),");
				dbParams[paramNum++] = new DataParameter
				{
					Value = tagKey.DeviceId
				};
				dbParams[paramNum++] = new DataParameter
				{
					Value = tagKey.Uid
				};
				dbParams[paramNum++] = new DataParameter
				{
					Value = tagKey.Addr
				};
				dbParams[paramNum++] = new DataParameter
				{
					Value = tagKey.Category.Id
				};
			}
			// The last character is the final newline, so the comma before it sits NewLine.Length
			// earlier and becomes the closing parenthesis; for "\n" that is Length - 2. This
			// assumes at least one key was appended.
			sqlBuilder[sqlBuilder.Length - 1 - Environment.NewLine.Length] = ')';
			string sql = sqlBuilder.ToString();
			Run(false, delegate
			{
				MainConnection.Execute(sql, dbParams);
			}, false);
			if (isEnabled)
			{
				log.Log(level, prefix + " finished.");
			}
		}
		catch (Exception exception) when (log.IsEnabled(LogLevel.Warning))
		{
			log.Log(LogLevel.Warning, exception, prefix + " failed");
			throw;
		}
	}

	[Log(false)]
	public void AddOrUpdateTagConfig(params IEnumerable<Tag> newTags)
	{
		ILogger log = logger;
		LogLevel level = LogLevel.Trace;
		bool isEnabled = log.IsEnabled(level);
		string prefix = "Database.AddOrUpdateTagConfig: ";
		if (isEnabled)
		{
			log.Log(level, prefix + " started.");
		}
		try
		{
			int tagCnt = newTags.Count();
			StringBuilder configSqlBuilder = new StringBuilder(300 + tagCnt * 100);
			configSqlBuilder.AppendLine("INSERT INTO \"tagConfig\" (\"deviceId\", uid, addr, \"tagGroupId\", \"valueTypeId\", \"label\", \"isWriteable\")").Append("VALUES");
			// Counts commas in the header to get the column count: seven column names give six
			// commas, so nColumns is 7, which must equal the parameters added per tag below.
			int nColumns = configSqlBuilder.ToString().Count((char c) => c == ',') + 1;
			List<DataParameter> configSqlParams = new List<DataParameter>(tagCnt * nColumns);
			int paramNum = 0;
			foreach (Tag newTag in newTags)
			{
				configSqlParams.Add(new DataParameter
				{
					Value = newTag.DeviceId
				});
				configSqlParams.Add(new DataParameter
				{
					Value = newTag.Uid
				});
				configSqlParams.Add(new DataParameter
				{
					Value = newTag.Addr
				});
				configSqlParams.Add(new DataParameter
				{
					Value = newTag.Category.Id
				});
				configSqlParams.Add(new DataParameter
				{
					Value = newTag.ValueType.Id
				});
				configSqlParams.Add(new DataParameter
				{
					Value = newTag.Label
				});
				configSqlParams.Add(new DataParameter
				{
					Value = newTag.Category.IsWriteable
				});
				// Guards that the parameters added for this tag fill exactly one full row of
				// nColumns values.
				if (configSqlParams.Count % nColumns != 0)
				{
					throw new InvalidOperationException("Invalid number of SQL parameters prepared for tag config");
				}
				// Placeholders continue across tags: the first tag gets ($1 … $7), the second ($8
				// … $14).
				configSqlBuilder.Append(" ($").Append(++paramNum);
				for (int i = 1; i < nColumns; i++)
				{
					configSqlBuilder.Append(", $").Append(++paramNum);
				}
				configSqlBuilder.Append("),");
			}
			// Drops the comma after the last value tuple.
			configSqlBuilder.Remove(configSqlBuilder.Length - 1, 1);
			// On a key conflict only the value type, label and writeable flag are overwritten; the
			// trailing comma is removed on the next line.
			configSqlBuilder.AppendLine().AppendLine("ON CONFLICT(\"deviceId\", uid, addr, \"tagGroupId\") DO UPDATE SET").Append(" \"valueTypeId\" = EXCLUDED.\"valueTypeId\",").Append(" \"label\" = EXCLUDED.\"label\",")
				.Append(" \"isWriteable\" = EXCLUDED.\"isWriteable\",");
			configSqlBuilder.Remove(configSqlBuilder.Length - 1, 1);
			configSqlBuilder.AppendLine();
			// RETURNING * yields inserted and updated rows alike, giving each tag's id and
			// lastUpdatedAt.
			configSqlBuilder.AppendLine("RETURNING *");
			StringBuilder dataSqlBuilder = new StringBuilder(200 + tagCnt * 100);
			dataSqlBuilder.AppendLine("INSERT INTO \"tagData\" (id, value) VALUES");
			// "id, value" has one comma, so nDataCols is 2.
			int nDataCols = dataSqlBuilder.ToString().Count((char c) => c == ',') + 1;
			List<DataParameter> dataSqlParams = new List<DataParameter>(tagCnt * nDataCols);
			Run(true, delegate
			{
				try
				{
					Dictionary<TagKey, TagConfigRecord> tagConfigRecords = MainConnection.Query<TagConfigRecord>(configSqlBuilder.ToString(), configSqlParams.ToArray()).ToDictionary((TagConfigRecord x) => x.Key);
					List<TagKey> nullIdTags = null;
					foreach (Tag tag in newTags)
					{
						// Writes the database id and config timestamp back onto the caller's Tag
						// object, which the data insert below needs.
						if (tagConfigRecords.TryGetValue(tag.Key, out var value))
						{
							tag.Id = value.Id;
							tag.ConfigLastUpdatedAt = value.LastUpdatedAt;
						}
						else
						{
							if (nullIdTags == null)
							{
								nullIdTags = new List<TagKey>();
							}
							nullIdTags.Add(tag.Key);
						}
					}
					if (nullIdTags != null)
					{
						// A tag with no returned config row aborts before any data is written; the
						// catch below logs this.
						throw new NotSupportedException();
					}
					// Reset because the data statement numbers its placeholders from $1 again.
					paramNum = 0;
					foreach (Tag tag in newTags)
					{
						dataSqlParams.Add(new DataParameter
						{
							Value = tag.Id
						});
						dataSqlParams.Add(new DataParameter
						{
							Value = (object)tag.GetStringValue() ?? DBNull.Value
						});
						if (dataSqlParams.Count % nDataCols != 0)
						{
							throw new InvalidOperationException("Invalid number of SQL parameters prepared for tag data");
						}
						dataSqlBuilder.Append(" ($").Append(++paramNum);
						for (int i = 1; i < nDataCols; i++)
						{
							dataSqlBuilder.Append(", $").Append(++paramNum);
						}
						dataSqlBuilder.Append("),");
					}
					dataSqlBuilder.Remove(dataSqlBuilder.Length - 1, 1);
					dataSqlBuilder.AppendLine().AppendLine("ON CONFLICT(id) DO UPDATE SET").AppendLine("value = EXCLUDED.value")
						.AppendLine("RETURNING *");
					Dictionary<int, TagDataRecord> dataRecords = MainConnection.Query<TagDataRecord>(dataSqlBuilder.ToString(), dataSqlParams.ToArray()).ToDictionary((TagDataRecord x) => x.Id);
					foreach (Tag tag in newTags)
					{
						// Every tag's id must appear among the returned data rows, or the indexer
						// throws into the catch below.
						TagDataRecord tagDataRecord = dataRecords[tag.Id];
						tag.DataLastUpdatedAt = tagDataRecord.LastUpdatedAt;
					}
				}
				catch (Exception exception)
				{
					// Logs and swallows any failure inside the delegate, so it never reaches the
					// outer catch or the caller; tags processed before the failure keep their
					// updated ids and timestamps.
					logger.LogError(exception, "AddOrUpdateTagConfig failed");
				}
			}, true);
			if (isEnabled)
			{
				log.Log(level, prefix + " finished.");
			}
		}
		catch (Exception exception) when (log.IsEnabled(LogLevel.Warning))
		{
			log.Log(LogLevel.Warning, exception, prefix + " failed");
			throw;
		}
	}

	[Log(false)]
	public void UpdateSingleTagData(Tag tag)
	{
		ILogger log = logger;
		LogLevel level = LogLevel.Trace;
		bool isEnabled = log.IsEnabled(level);
		string prefix = "Database.UpdateSingleTagData: ";
		if (isEnabled)
		{
			log.Log(level, prefix + " started.");
		}
		try
		{
			string updateSql = "UPDATE \"tagData\" SET value = $1\nWHERE id = $2\nRETURNING \"lastUpdatedAt\"";
			DataParameter[] dataSqlParams = new DataParameter[2]
			{
				new DataParameter
				{
					// Parameter order follows the placeholders: value $1, id $2; a null string
					// value is stored as SQL NULL.
					Value = (object)tag.GetStringValue() ?? DBNull.Value
				},
				new DataParameter
				{
					Value = tag.Id
				}
			};
			DateTimeOffset? lastUpdatedAt = null;
			Run(true, delegate
			{
				lastUpdatedAt = MainConnection.Query<DateTimeOffset?>(updateSql, dataSqlParams).FirstOrDefault();
			}, false);
			// If no tagData row has this id the query returns no rows and DataLastUpdatedAt is
			// left as it was.
			if (lastUpdatedAt.HasValue)
			{
				tag.DataLastUpdatedAt = lastUpdatedAt.Value;
			}
			if (isEnabled)
			{
				log.Log(level, prefix + " finished.");
			}
		}
		catch (Exception exception) when (log.IsEnabled(LogLevel.Warning))
		{
			log.Log(LogLevel.Warning, exception, prefix + " failed");
			throw;
		}
	}
}
