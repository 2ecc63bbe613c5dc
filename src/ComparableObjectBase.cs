/*
 * Decides whether an app object equals its saved file or another object, so unchanged files can be
 * reused. Compare against local text temporarily adopts the file's QOpsVersion, so a version
 * change alone is not a difference, then requires the object to serialize to exactly that text.
 * Compare against another object compares the sorted JSON of both. The static helpers walk values
 * recursively through expandos, doubles, dictionaries, sequences, nested objects and convertible
 * primitives.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace QopsModule
{
    public abstract class ComparableObjectBase : IComparableObject
    {
        public static bool CompareSelections(IEnumerable<OneAndOnlyOneSelections>first,IEnumerable<OneAndOnlyOneSelections> second )
        {
            if (first == null || second == null) return false;

            return first.SortJson() == second.SortJson();
        }

        /// <summary>
        /// Returns false for null or empty text and throws for extensions other than ".json" and
        /// ".yaml"; equality is textual, so any formatting difference in the file counts as a
        /// change.
        /// </summary>
        public bool Compare(string localText, ISerializationService serializationService)
        {
            if (string.IsNullOrEmpty(localText))
            {
                return false;
            }

            if (serializationService.FileExtension == ".json")
            {
                var jo = JsonConvert.DeserializeObject<JObject>(localText);

                var currentVersion = QOpsVersion;

                // If the file has no QOpsVersion, the current value is kept; the original value is
                // restored after the comparison.
                QOpsVersion = jo?["QOpsVersion"]?.ToString() ?? QOpsVersion; // when comparing version it shall be always the same

                var result = this.SortJson() == localText;

                QOpsVersion = currentVersion;

                return result;
            }

            if (serializationService.FileExtension == ".yaml")
            {
                var yamlObject = serializationService.DeserializeYaml<dynamic>(localText);

                string json = JsonConvert.SerializeObject(yamlObject);
                JObject jo = JObject.Parse(json);

                var currentVersion = QOpsVersion;

                QOpsVersion = jo?["QOpsVersion"]?.ToString() ?? QOpsVersion; // when comparing version it shall be always the same

                var result =  serializationService.Serialize(this, false) == localText;

                QOpsVersion = currentVersion;

                return result;
            }

            throw new Exception("Exception");
        }
        public bool Compare(IComparableObject other)
        {
            // Different runtime types never compare equal, even with identical JSON.
            if (other == null || GetType() != other.GetType())
                return false;

            return this.SortJson() == other.SortJson();
        }

        /// <summary>
        /// Checks run in order; strings skip the sequence and nested-object branches and land in
        /// the IConvertible branch. Examples: (NaN, 0) is true, (NaN, NaN) is false, (1, 1L) is
        /// true after converting 1L to int, and (1, "x") is false because the conversion throws.
        /// </summary>
        static bool AreValuesEqual(object valueX, object valueY)
        {
            if (valueX == null && valueY == null) return true;
            if (valueX == null || valueY == null) return false;

            // Handle ExpandoObject
            if (valueX is ExpandoObject expandoX && valueY is ExpandoObject expandoY)
            {
                return CompareExpandoObjects(expandoX, expandoY);
            }

            if (valueX is double doubleX && valueY is double doubleY)
            {
                if(double.IsNaN(doubleX) && doubleY == 0)
                {
                    return true; // treat NaN and 0 as equal for double comparison
                }

                if (double.IsNaN(doubleY) && doubleX == 0)
                {
                    return true; // treat NaN and 0 as equal for double comparison
                }

                return doubleX == doubleY;
            }


            // Handle dictionaries
            if (valueX is IDictionary<object, object> dictX && valueY is IDictionary<object, object> dictY)
            {
                return CompareDictionaries(dictX, dictY);
            }

            // Handle enumerables
            if (valueX is IEnumerable<object> listX && valueY is IEnumerable<object> listY)
            {
                return CompareEnumerables(listX, listY);
            }

            // Handle nested objects
            if (valueX.GetType().IsClass && valueX.GetType() != typeof(string))
            {
                return CompareNestedObjects(valueX, valueY);
            }

            if (valueX is IConvertible && valueY is IConvertible)
            {
                try
                {
                    valueY = Convert.ChangeType(valueY, valueX.GetType());
                    return valueX.Equals(valueY);
                }
                catch
                {
                    return false;
                }
            }

            // Compare primitive types
            return valueX.Equals(valueY);
        }
        private static bool CompareNestedObjects(object objX, object objY)
        {
            // Uses objX's public non-indexed properties minus JsonIgnore ones and QOpsVersion;
            // objY must expose the same properties, so it has to be objX's type or a subtype.
            var properties = objX.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p =>
                    !p.GetCustomAttributes(typeof(JsonIgnoreAttribute), true).Any() &&
                     p.Name != nameof(QOpsVersion) &&
                    p.GetIndexParameters().Length == 0
                );
            
            foreach (var propInfo in properties)
            {
                var valueX = propInfo.GetValue(objX);
                var valueY = propInfo.GetValue(objY);

                if (!AreValuesEqual(valueX, valueY)) return false;
            }

            return true;
        }

        private static bool CompareExpandoObjects(ExpandoObject expandoX, ExpandoObject expandoY)
        {
            return  expandoX.SortJson() == expandoY.SortJson();
        }

        private static bool CompareDictionaries(IDictionary<object, object> dictX, IDictionary<object, object> dictY)
        {
            if (dictX.Count != dictY.Count) return false;

            foreach (var key in dictX.Keys)
            {
                if (!dictY.TryGetValue(key, out var valueY)) return false;
                if (!AreValuesEqual(dictX[key], valueY)) return false;
            }
            return true;
        }

        /// <summary>
        /// Order-sensitive pairwise walk; differing lengths give false, e.g. [1,2] against [1,2,3]
        /// fails on the third MoveNext.
        /// </summary>
        public static bool CompareEnumerables(IEnumerable<object> listX, IEnumerable<object> listY)
        {
            var enumeratorX = listX.GetEnumerator();
            var enumeratorY = listY.GetEnumerator();

            while (true)
            {
                var hasX = enumeratorX.MoveNext();
                var hasY = enumeratorY.MoveNext();

                if (!hasX || !hasY) return hasX == hasY;

                if (!AreValuesEqual(enumeratorX.Current, enumeratorY.Current)) return false;
            }
        }


        /// <summary>
        /// Used to track when a property changed on QopsVersion
        /// </summary>
        public string QOpsVersion { get; set; } = QopsVersion.GetMajorVersion();

    }
}
