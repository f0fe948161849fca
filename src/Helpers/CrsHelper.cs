/*
 * Shared static helpers, mostly extension methods. They cover set, dictionary and keyed-collection
 * lookups; enum member attributes read by reflection; MemoryCache entries with absolute or sliding
 * expiry; two-way VB Like matching; XML serialization; debug dumps; logging wrappers;
 * exception-catching wrappers; a transactional batch upsert; and running a function on its own
 * thread as a Task. The enum lookups share the EnumField mask, SafeExecute and the thread helper
 * log through WriteException, and the file Dump writes through SerializeAsXml.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using crs.Common;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Reflection;
using Microsoft.VisualBasic.CompilerServices;
using NLog;
using DataType = System.ComponentModel.DataAnnotations.DataType;

namespace crs.Helpers
{
    public static class CrsHelper
    {
        /// <summary>
        /// Enum members are public static literal fields, while the instance field holding the
        /// underlying value is neither static nor literal, so requiring all three flags skips it.
        /// </summary>
        private const FieldAttributes EnumField = FieldAttributes.Static | FieldAttributes.Public | FieldAttributes.Literal;
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        #region LinqHelpers
        /// <summary>
        /// Возвращает HashSet из последовательности
        /// </summary>
        public static HashSet<T> CrsToHashSet<T>(this IEnumerable<T> src)
        {
            // An existing HashSet comes back itself, not a copy, so changing the result changes
            // the source and keeps its comparer; a null source reaches the HashSet constructor,
            // which throws.
            return src as HashSet<T> ?? new HashSet<T>(src);
        }

        /// <summary>
        /// Создает HashSet из последовательности
        /// </summary>
        public static HashSet<T> CrsToHashSet<T>(this IEnumerable<T> src, IEqualityComparer<T> comparer)
        {
            // Always copies, so the given comparer applies even to a HashSet source; items it
            // deems equal collapse to the first one seen.
            return new HashSet<T>(src, comparer);
        }

        public static void CrsAddRange<T>(this HashSet<T> hashSet, IEnumerable<T> src)
        {
            // Add ignores items already present under the set's comparer, so duplicates are
            // dropped without error.
            foreach (var item in src)
            {
                hashSet.Add(item);
            }
        }

        /// <summary>
        /// Позволяет использовать foreach применительно к значению null
        /// </summary>
        public static IEnumerable<T> CrsEmptyIfNull<T>(this IEnumerable<T> src)
        {
            return src ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// Пытается получить значение из словаря по ключу, если нет, то defaultValue
        /// </summary>
        public static TValue CrsGetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            // A key stored with a value equal to defaultValue cannot be told apart from a missing
            // key.
            return (!dictionary.TryGetValue(key, out var value)) ? defaultValue : value;
        }

        /// <summary>
        /// Returns the DisplayAttribute name of the member equal to e, taking the short or full
        /// name as asked and falling back to the other. With shortName true and only Name set, Name
        /// is returned. Plain int values and members with no usable name give ToString(); any other
        /// non-enum type throws.
        /// </summary>
        public static string GetEnumDisplayName<T>(this T e, bool shortName = false) where T : struct
        {
            var type = typeof(T);
            if (type == typeof(int))
            {
                return e.ToString();
            }
            if (!type.IsEnum)
            {
                throw new ArgumentException($"{type.Name} is not enum");
            }
            foreach (var field in type.GetFields())
            {
                if ((field.Attributes & EnumField) != EnumField)
                {
                    continue;
                }
                if (!field.GetValue(null).Equals(e))
                {
                    continue;
                }
                var displayAttribute = field.GetCustomAttributes(typeof(DisplayAttribute)).Cast<DisplayAttribute>().FirstOrDefault();
                // The first member with e's value decides; if it has no DisplayAttribute, later
                // members with the same value are not checked.
                if (displayAttribute == null)
                {
                    break;
                }
                var name = shortName ? displayAttribute.GetShortName() : displayAttribute.GetName();
                if (shortName && name == null) name = displayAttribute.GetName();
                if (!shortName && name == null) name = displayAttribute.GetShortName();
                // If both names are null, the search moves on to any later member with the same
                // value.
                if (name != null)
                {
                    return name;
                }
            }
            return e.ToString();
        }

        public static DisplayFormatAttribute GetEnumDisplayFormat<T>(this T e) where T : struct
        {
            // Null when the member has no DisplayFormatAttribute, or when e matches no declared
            // member, such as a combination of flags.
            return GetEnumFieldAttribute<T, DisplayFormatAttribute>(e);
        }

        public static TAttribute GetEnumFieldAttribute<T, TAttribute>(T e) where T : struct where TAttribute : Attribute
        {
            var type = typeof(T);
            if (!type.IsEnum)
            {
                throw new ArgumentException($"{type.Name}is not enum");
            }
            foreach (var field in type.GetFields())
            {
                if ((field.Attributes & EnumField) != EnumField)
                {
                    continue;
                }
                if (!field.GetValue(null).Equals(e))
                {
                    continue;
                }
                return field.GetCustomAttributes(typeof(TAttribute)).Cast<TAttribute>().FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Gives the DataType of the matching member's DataTypeAttribute, or defaultValue when no
        /// member matches or the first matching member lacks one.
        /// </summary>
        public static DataType? GetEnumDataType<T>(this T e, DataType? defaultValue = null) where T : struct
        {
            var type = typeof(T);
            if (!type.IsEnum)
            {
                throw new ArgumentException($"{type.Name}is not enum");
            }
            foreach (var field in type.GetFields())
            {
                if ((field.Attributes & EnumField) != EnumField)
                {
                    continue;
                }
                if (!field.GetValue(null).Equals(e))
                {
                    continue;
                }
                var attribute = field.GetCustomAttributes(typeof(DataTypeAttribute)).Cast<DataTypeAttribute>().FirstOrDefault();
                if (attribute == null)
                {
                    break;
                }
                return attribute.DataType;
            }
            return defaultValue;
        }
        #endregion
        #region CacheHelpers
        public static T CrsGetData<T>(this MemoryCache memoryCache, string key)
        {
            // A missing key yields null, which is fine for a reference type but throws when
            // unboxed to a value type; a stored value of another type throws InvalidCastException.
            return (T)memoryCache[key];
        }

        public static object CrsGetData(this MemoryCache memoryCache, string key)
        {
            return memoryCache.Get(key);
        }

        public static void CrsAddAbsoluteTime(this MemoryCache memoryCache, string key, object value, TimeSpan fromNow, CacheEntryRemovedCallback removedCallback = null)
        {
            // Zero or negative spans are rejected. The expiry is fixed from the local clock at
            // call time: 30 minutes drops the entry 30 minutes later, however often it is read.
            if (fromNow.TotalMilliseconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(fromNow));
            }
            CrsAddAbsoluteTime(memoryCache, key, value, DateTime.Now + fromNow, removedCallback);
        }

        public static void CrsAddAbsoluteTime(this MemoryCache memoryCache, string key, object value, DateTime absoluteExpiration, CacheEntryRemovedCallback removedCallback = null)
        {
            var cacheItem = new CacheItem(key, value);
            var cacheItemPolicy = new CacheItemPolicy
            {
                AbsoluteExpiration = absoluteExpiration,
                SlidingExpiration = ObjectCache.NoSlidingExpiration,
                RemovedCallback = removedCallback
            };
            // Set replaces any entry already under the key, and the callback runs when this entry
            // leaves the cache, expiry included.
            memoryCache.Set(cacheItem, cacheItemPolicy);
        }

        public static void CrsAddSlidingTime(this MemoryCache memoryCache, string key, object value, TimeSpan slidingExpiration, CacheEntryRemovedCallback removedCallback = null)
        {
            if (slidingExpiration.TotalMilliseconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(slidingExpiration));
            }
            var item = new CacheItem(key, value);
            // There is no absolute limit: each access pushes expiry forward by slidingExpiration,
            // so an entry read often enough never expires.
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = ObjectCache.InfiniteAbsoluteExpiration,
                SlidingExpiration = slidingExpiration,
                RemovedCallback = removedCallback
            };
            memoryCache.Set(item, policy);
        }
        #endregion
        #region VBHelpers
        public static bool CrsVbLike(this string source, string pattern)
        {
            // Matches both ways, each with VB Like rules and skipped for a null side. First source
            // is tested against pattern; if that fails, pattern is tested against source as the
            // pattern. Example: ("A*", "ABC") fails the first test because "ABC" has no wildcards,
            // but "ABC" Like "A*" succeeds, so the result is true.
            bool result = source != null && StringType.StrLikeText(source, pattern);
            if (!result)
            {
                result = (pattern != null) && StringType.StrLikeText(pattern, source);
            }
            return result;
        }
        #endregion

        #region XmlSerialize

        public static void SerializeAsXml<T>(T item, string fileName)
        {
            var serializer = new XmlSerializer(typeof(T));
            // Writes UTF-8 with no XML declaration; an existing file is replaced, and disposing
            // the writer flushes it.
            var settings = new XmlWriterSettings
            {
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true,
            };

            using (var writer = XmlWriter.Create(fileName, settings))
            {
                serializer.Serialize(writer, item);
            }
        }

        public static T DeserializeFromXml<T>(string fileName)
        {
            var serializer = new XmlSerializer(typeof(T));
            // T must match the type written by SerializeAsXml, or Deserialize throws
            // InvalidOperationException.
            using (var reader = XmlReader.Create(fileName))
            {
                return (T) serializer.Deserialize(reader);
            }
        }

        public static T DeserializeFromXmlString<T>(string xmlString)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = XmlReader.Create(new StringReader(xmlString)))
            {
                return (T) serializer.Deserialize(reader);
            }
        }

        #endregion

        /// <summary>
        /// Does nothing unless toFile. Otherwise it writes the array as XML to a fixed local
        /// folder, created on demand, in a file named after T with invalid file-name characters
        /// turned into underscores, so each call for the same T overwrites the last dump.
        /// </summary>
        public static void Dump<T>(T[] items, bool toFile)
        {
            if (!toFile)
            {
                return;
            }
            var path = "c:\\temp\\SAP";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            var name = typeof(T).Name;
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            var file = Path.Combine(path, name + ".xml");
            SerializeAsXml(items, file);
        }

        /// <summary>
        /// Builds a text table: a header of T's non-complex member names from the LinqToDB
        /// TypeAccessor, then one line of values per item in the same order. An empty array gives
        /// just the header. Errors are appended to the text instead of thrown, so the output may
        /// stop after some rows and end with an exception dump.
        /// </summary>
        public static string Dump<T>(T[] items, string separator = "\t")
        {
            if (items == null)
            {
                return "Array is null";
            }
            var stringBuilder = new StringBuilder();
            try
            {
                var accessors = TypeAccessor.GetAccessor<T>().Members.Where(f => !f.IsComplex).ToArray();
                string name = string.Join(separator, accessors.Select(f => f.Name));
                stringBuilder.AppendLine(name);
                foreach (var i in items)
                {
                    string line = string.Join(separator, accessors.Select(f => f.GetValue(i)));
                    stringBuilder.AppendLine(line);
                }
            }
            catch (Exception e)
            {
                stringBuilder.AppendLine(e.ToString());
            }
            return stringBuilder.ToString();
        }

        public static void FlushLog()
        {
            // Flush failures are swallowed so a logging problem never reaches the caller.
            try { LogManager.Flush(); } catch { }
        }

        /// <summary>
        /// Every WriteException overload logs at Error level.
        /// </summary>
        public static void WriteException(this ILogger logger, Exception ex)
        {
            logger.Error(ex);
        }
        public static void WriteException(this ILogger logger, Exception ex, string diagnosticString)
        {
            logger.Error(ex, diagnosticString);
        }
        public static void WriteException(this ILogger logger, Exception ex, TraceEventType traceEventType, string diagnosticString)
        {
            logger.Error(ex, diagnosticString);
        }

        public static void WriteEntry(this ILogger logger, string msg)
        {
            logger.Info(msg);
        }

        #region SafeExecute

        /// <summary>
        /// Reports only true or false; exceptions never escape. The message is added to
        /// errorBuilder when one is given, and the exception is logged at Error level, with its
        /// full text as the message only when severity is Verbose.
        /// </summary>
        public static bool SafeExecute(Action action, TraceEventType severity = TraceEventType.Error, StringBuilder errorBuilder = null)
        {
            try
            {
                action.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                errorBuilder?.AppendLine(ex.Message);

                if (severity == TraceEventType.Verbose)
                {
                    Log.WriteException(ex, ex.ToString());
                }
                else
                {
                    Log.WriteException(ex);
                }
               
                return false;
            }
        }

        /// <summary>
        /// Returns func's result, or defaultValue if it throws, after logging the full exception
        /// and adding its message to errorBuilder. A func that itself returns defaultValue looks
        /// like a failure unless errorBuilder is checked.
        /// </summary>
        public static T SafeExecute<T>(Func<T> func, T defaultValue = default(T), TraceEventType severity = TraceEventType.Warning, StringBuilder errorBuilder = null)
        {
            try
            {
                return func.Invoke();
            }
            catch (Exception ex)
            {
                errorBuilder?.AppendLine(ex.Message);

                if (severity == TraceEventType.Verbose)
                {
                    Log.WriteException(ex, ex.ToString());
                }
                else
                {
                    Log.WriteException(ex, ex.ToString());
                }

                return defaultValue;
            }
        }

        #endregion

        /// <summary>
        /// Upserts all items in one transaction. Each item gets its own DateTime.Now and the
        /// identity through TblBaseHelper.InitNew, then goes to InsertOrReplace, which inserts or
        /// updates by primary key. The commit comes only after the last item, so an exception
        /// propagates and leaves nothing committed. A lazy items sequence is enumerated inside the
        /// transaction.
        /// </summary>
        public static void Dump2Db<T>(IIdentity identity, IEnumerable<T> items) where T : ITblBase
        {
            using (var ctx = CrsDataHelper.CreateWellsiteContext())
            {
                ctx.BeginTransaction();

                foreach (var itemBase in items)
                {
                    TblBaseHelper.InitNew(itemBase, DateTime.Now, identity);
                    ctx.InsertOrReplace(itemBase);
                }

                ctx.CommitTransaction();
            }
        }

       
        /// <summary>
        /// Runs func on a new background thread, STA by default, passing it state. The returned
        /// Task completes with func's result or faults with its exception. Background threads do
        /// not keep the process alive, and this overload does not log the exception.
        /// </summary>
        public static Task<T> StartNewThreadTask<T>(Func<object, T> func, object state = null, ApartmentState apartmentState = ApartmentState.STA)
        {
            var tcs = new TaskCompletionSource<T>();
            var thread = new Thread(f =>
            {
                try
                {
                    var result = func.Invoke(f);
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            })
            { IsBackground = true };
            // Must come before Start, since a thread's apartment state is fixed once it runs.
            thread.TrySetApartmentState(apartmentState);
            thread.Start(state);
            return tcs.Task;
        }

        public static Task<T> StartNewThreadTask<T>(Func<T> func, ApartmentState apartmentState = ApartmentState.STA)
        {
            var tcs = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    var result = func.Invoke();
                    tcs.TrySetResult(result);
                }
                catch (Exception e)
                {
                    // The exception is logged and the log flushed before the task faults, so it is
                    // recorded even if nothing awaits the task.
                    Log.WriteException(e);
                    FlushLog();
                    tcs.TrySetException(e);
                }
            })
            { IsBackground = true };
            thread.TrySetApartmentState(apartmentState);
            thread.Start();
            return tcs.Task;
        }

        #region KeyedCollection

        /// <summary>
        /// Создать <see cref="KeyedCollection{TKey,TItem}"/>
        /// </summary>
        public static KeyedCollection<TKey, TItem> CrsToKeyedCollection<TKey, TItem>(this IEnumerable<TItem> src, Func<TItem, TKey> keySelector)
        {
            // Items are added one by one in source order through Add, so the collection's key
            // rules apply to each.
            var result = new KeyedCollectionEx<TKey, TItem>(keySelector);
            foreach (TItem item in src)
            {
                result.Add(item);
            }
            return result;
        }
        /// <summary>
        /// Метод безопасных выборок для <see cref="KeyedCollection{TKey,TItem}"/>
        /// </summary>
        public static bool CrsTryGetValue<TKey, TValue>(this KeyedCollection<TKey, TValue> keyedCollection, TKey key, out TValue value)
        {
            value = default(TValue);
            // Checking Contains first turns a missing key into false with default(TValue), instead
            // of the KeyNotFoundException the indexer throws.
            if (!keyedCollection.Contains(key))
            {
                return false;
            }
            value = keyedCollection[key];
            return true;
        }

        /// <summary>
        /// Метод безопасных выборок для <see cref="KeyedCollection{TKey,TItem}"/> с  заменой пустого значения при отсутсвии ключа
        /// </summary>
        public static TValue CrsGetValueOrDefault<TKey, TValue>(this KeyedCollection<TKey, TValue> keyedCollection, TKey key)
        {
            // A missing key gives default(TValue), the same as a stored default value.
            return keyedCollection.Contains(key) ? keyedCollection[key] : default(TValue);
        }
        #endregion
    }
}
