/*
 * Reflection helpers that act on every public double property of an object or list. They compute
 * per-property standard deviations and means over finite values, take absolute values of
 * properties marked with AbsAttribute, and detect and replace infinities. The statistics
 * dictionaries are keyed by PropertyInfo, the shape ReplaceInfinities reads, so a replacement can
 * be, for example, mean plus factor times sd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MathNet.Numerics.Statistics;
using GARSANO.apQuant.Utils.Reflection.Attributes;

namespace GARSANO.apQuant.Utils.Reflection
{
    public static class Extensions
    {
        private static readonly Random rng = new Random();

        public static Dictionary<PropertyInfo, double> CalculateSdForAllDoubles<T>(this IEnumerable<T> objects)
        {
            var result = new Dictionary<PropertyInfo, double>();
            // Materializes the sequence once so the later passes do not re-enumerate it.
            objects = objects.ToList();

            // Empty input returns null, not an empty dictionary.
            if (!objects.Any()) return null;

            // Properties come from the first element's runtime type, so every element must have
            // each of those properties.
            foreach (var prop in objects.First().GetType().GetProperties().Where(p => p.PropertyType == typeof(double)))
            {
                // MathNet's sample standard deviation; fewer than two finite values give NaN.
                result.Add(prop, objects.Select(q => (double)prop.GetValue(q)).Where(q => !double.IsInfinity(q)).StandardDeviation());
            }

            return result;
        }




        public static Dictionary<PropertyInfo, double> CalculateMeanForAllDoubles<T>(this IEnumerable<T> objects)
        {
            var result = new Dictionary<PropertyInfo, double>();
            objects = objects.ToList();

            if (!objects.Any()) return null;

            foreach (var prop in objects.First().GetType().GetProperties().Where(p => p.PropertyType == typeof(double)))
            {
                // Mean of finite values only; a property that is infinite everywhere gets NaN.
                result.Add(prop, objects.Select(q => (double)prop.GetValue(q)).Where(q => !double.IsInfinity(q)).Mean());
            }

            return result;
        }
        public static void Process<T>(this IEnumerable<T> objects)
        {
            objects = objects.ToList();
            // Empty input throws here, from First.
            var first = objects.First();

            // Dynamically get all properties from type that have an Abs attribute
            var attrs = from p in first.GetType().GetProperties()
                        let attr = p.GetCustomAttribute<AbsAttribute>()
                        where attr != null && p.PropertyType == typeof(double)
                        select new { p, attr };

            // Process
            foreach (var attr in attrs.Select(a => new { a.p, a.attr }))
            {
                foreach (var obj in objects)
                {
                    // Infinite values are left as they are, and NaN stays NaN.
                    if (!double.IsInfinity((double)attr.p.GetValue(obj)))
                        attr.p.SetValue(obj, Math.Abs((double)attr.p.GetValue(obj)));
                }
            }
        }



        /// <summary>
        /// True when any public double property is positive or negative infinity; NaN does not
        /// count.
        /// </summary>
        public static bool HasInfinities(this object obj)
        {
            // Dynamically get all properties from type
            var PropsInfinities = from p in obj.GetType().GetProperties()
                                  where p.PropertyType == typeof(double)
                                  select p;

            // Return a boolean indicating if there are any Infinity values for a double property
            return PropsInfinities.Any(q => double.IsInfinity((double)q.GetValue(obj)));
        }


        public static T ReplaceInfinities<T>(this T input, Dictionary<PropertyInfo, double> replacementValues, double factor = 1.00, bool switchSign = false)
        {
            // Loop all properties that have a proper property
            foreach (var prop in input.GetType().GetProperties().Where(p => p.PropertyType == typeof(double)))
            {
                // Check if value for the current property is infinity.
                if (double.IsInfinity((double)prop.GetValue(input)))
                {
                    // Example: sd 2.5 with factor 3 gives 7.5. A property missing from
                    // replacementValues throws a KeyNotFoundException.
                    prop.SetValue(input, replacementValues[prop] * factor);
                }
            }

            // Returns the same instance, changed in place.
            return input;
        }


        public static T ReplaceInfinities<T>(this T input, Dictionary<PropertyInfo, Tuple<double, double>> replacementValues, double factor = 1.00, bool switchSign = false)
        {
            // Loop all properties that have a proper property
            foreach (var prop in input.GetType().GetProperties().Where(p => p.PropertyType == typeof(double)))
            {
                // Check if value for the current property is infinity.
                if (double.IsInfinity((double)prop.GetValue(input)))
                {
                    // Item1 + Item2 * factor, e.g. mean 10, sd 2 and factor 3 give 16.
                    prop.SetValue(input, replacementValues[prop].Item1 + replacementValues[prop].Item2 * factor);
                }
            }

            return input;
        }
    }
}
