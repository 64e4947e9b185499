/*
 * Extension helpers for membership tests, list chaining, wrap-around indexing, path and quote
 * formatting, enum parsing and copying objects. The copy helpers work by reflection over public
 * fields: Clone builds a new instance through the type's parameterless constructor and assigns
 * each public field as is, and CopyFieldsFrom uses Clone for class-typed fields that are not
 * collections. CloneByJson instead round-trips the object through JsonUtils.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;

namespace CalneVio.Utils.Common
{
    public static class SystemExt
    {
        /// <summary>
        /// 是否属于含有数组内的值
        /// </summary>
        public static bool In<T>(this T needle, params T[] haystack)
        {
            // A null haystack gives false, so NotIn with a null haystack gives true.
            return haystack != null && haystack.Contains(needle);
        }
        /// <summary>
        /// 是否属于含有数组内的值
        /// </summary>
        public static bool NotIn<T>(this T needle, params T[] haystack)
        {
            return !needle.In(haystack);
        }

        /// <summary>
        /// 添加一个元素并返回链式表达式(参考C/C++范例)
        /// </summary>
        public static List<T> AddReturn<T>(this List<T> list, T item)
        {
            list.Add(item);
            return list;
        }

        /// <summary>
        /// 取数组元素值
        /// </summary>
        /// <param name="list"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static T Get<T>(this List<T> list, int index)
        {
            // Wraps the index around the count: with Count 5, index -1 gives (-1+5)%5 = 4, the
            // last element, and index 7 gives 12%5 = 2. An index below -Count stays negative after
            // % and throws, for example -6 gives -1, and an empty list throws
            // DivideByZeroException.
            return list[(index + list.Count) % list.Count];
        }
        /// <summary>
        /// 取数组元素值
        /// </summary>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static T Get<T>(this T[] array, int index)
        {
            // Same wrap-around rule as the List overload, using Length instead of Count.
            return array[(index + array.Length) % array.Length];
        }

        public static bool IsNullOrEmpty<T>(this T[] array)
        {
            return array is null || array.Count() == 0;
        }

        public static bool IsNullOrEmpty<T>(this List<T> array)
        {
            return array is null || array.Count() == 0;
        }

        /// <summary>
        /// 文件路径格式化（\转/）
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string FormatPath(this string path)
        {
            // Only backslashes change; forward slashes and everything else stay as they are, and a
            // null path throws.
            return path.Replace("\\", "/");
        }

        /// <summary>
        /// 文件路径格式化（\转/）
        /// </summary>
        /// <param name="paths"></param>
        /// <returns></returns>
        public static string[] FormatPath(this string[] paths)
        {
            return paths.Select(path => path.FormatPath()).ToArray();
        }

        public static T[] NewArray<T>(this T obj)
        {
            return new T[] { obj };
        }

        public static List<T> NewList<T>(this T obj)
        {
            return new T[] { obj }.ToList();
        }

        public static string WrapWithQuotes(this string value)
        {
            return "\"" + value + "\"";
        }
        public static string WrapWithSingleQuotes(this string value)
        {
            return "'" + value + "'";
        }
        public static T ToEnum<T>(this string enumString)
        {
            // Parsing is case-sensitive and throws ArgumentException for text that is neither a
            // member name nor a number.
            return (T)Enum.Parse(typeof(T), enumString);
        }
        public static TSource CopyFieldsFrom<TTarget, TSource>(this TSource source, TTarget target) where TSource : TTarget
        {
            var targetFields = typeof(TTarget).GetFields();
            var sourceFields = typeof(TSource).GetFields();

            // Values are read from target and written into source, which is returned; the
            // constraint TSource : TTarget guarantees every TTarget field also exists on source.
            foreach (var field in targetFields)
                if (field.IsPublic)
                    if (sourceFields.Any(f => f.GetType() == field.GetType()))
                    {
                        object targetValue = field.GetValue(target);
                        // Reference-type fields other than strings and collections go through
                        // Clone; collections are shared as they are, and a null value is copied as null.
                        bool isClass = field.FieldType.IsClass && !typeof(System.Collections.IEnumerable).IsAssignableFrom(field.FieldType);
                        field.SetValue(source, isClass ? targetValue?.Clone() : targetValue);
                    }
            return source;
        }

        public static T CloneByJson<T>(this T obj) where T : class
        {
            // Only what the JsonUtils serializer writes and reads back survives the copy.
            return JsonUtils.FromJson<T>(JsonUtils.ToJson(obj, false, false));
        }

        public static object Clone(this object sampleObject)
        {
            Type sampleType = sampleObject.GetType();
            FieldInfo[] fields = sampleType.GetFields();
            // With an empty member name and CreateInstance, InvokeMember calls the parameterless
            // constructor; a type without one throws MissingMethodException.
            object outObject = sampleType.InvokeMember("", BindingFlags.CreateInstance, null, sampleObject, null);
            foreach (FieldInfo field in fields)
            {
                if (field.IsPublic)
                {
                    object originalValue = field.GetValue(sampleObject);
                    // The copy is shallow: a reference-type field ends up pointing to the same
                    // object in the original and the copy.
                    field.SetValue(outObject, originalValue);
                }
            }
            return outObject;
        }
    }
}
