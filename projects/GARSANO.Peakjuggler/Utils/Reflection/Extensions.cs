/*
 * Reflection helpers that work on every public double property of an object. They compute a mean
 * and a standard deviation for each such property across a set of objects, ignoring infinite
 * values. They can then put a replacement value derived from those statistics into any property
 * that holds an infinity. Process takes the absolute value of properties marked with AbsAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MathNet.Numerics.Statistics;

namespace GARSANO.Peakjuggler.Utils.Reflection
{
    public static class Extensions
    {
        public static Dictionary<PropertyInfo, double> CalculateSdForAllDoubles<T>(this IEnumerable<T> objects)
        {
            var sds = new Dictionary<PropertyInfo, double>();
            // The sequence is materialized so it is only enumerated once here.
            objects = objects.ToList();

            // An empty input returns null, not an empty dictionary.
            if (!objects.Any())
            {
                return null;
            }

            // Properties come from the runtime type of the first object, so all objects must
            // expose those properties.
            var props = from p in objects.First().GetType().GetProperties()
                        where p.PropertyType == typeof(double)
                        select p;
            foreach (var prop in props)
            {
                // Infinities are skipped but NaN values are not. The values 1, 3 and +inf give the
                // standard deviation of {1, 3}, which is 1.414 (the sample formula, dividing by n
                // − 1).
                sds.Add(prop, Statistics.StandardDeviation(from q in objects
                                                           select (double)prop.GetValue(q) into vals
                                                           where !Double.IsInfinity(vals)
                                                           select vals));
            }

            return sds;
        }

        public static Dictionary<PropertyInfo, double> CalculateMeanForAllDoubles<T>(this IEnumerable<T> objects)
        {
            var means = new Dictionary<PropertyInfo, double>();
            objects = objects.ToList();

            if (!objects.Any())
            {
                return null;
            }

            var props = from p in objects.First().GetType().GetProperties()
                        where p.PropertyType == typeof(double)
                        select p;
            foreach (var prop in props)
            {
                // For the values 1, 3 and −inf, the mean is taken over {1, 3} and gives 2.
                means.Add(prop, Statistics.Mean(from q in objects
                                                select (double)prop.GetValue(q) into vals
                                                where !Double.IsInfinity(vals)
                                                select vals));
            }

            return means;
        }

        public static void Process<T>(this IEnumerable<T> objects)
        {
            objects = objects.ToList();
            // Needs at least one object, because First throws on an empty sequence.
            var props = from p in objects.First().GetType().GetProperties()
                        select
                            new
                            {
                                p,
                                attr =
                        p.GetCustomAttribute<Utils.Reflection.Attributes.AbsAttribute>()
                            }
                            into e
                            where e.attr != null && e.p.PropertyType == typeof(double)
                            select new { e.p, e.attr };
            foreach (var property in props)
            {
                foreach (var o in objects)
                {
                    // Infinities keep their sign: −inf stays −inf.
                    if (Double.IsInfinity((double) property.p.GetValue(o)))
                    {
                        continue;
                    }
                    // Objects are changed in place in the materialized list.
                    property.p.SetValue(o, Math.Abs((double) property.p.GetValue(o)));
                }
            }
        }

        public static bool HasInfinities(this object obj)
        {
            var props = obj.GetType().GetProperties().Where(p => p.PropertyType == typeof(double));
            // Only infinities count; a NaN property does not make this true.
            return props.Any(q => Double.IsInfinity((double) q.GetValue(obj)));
        }

        public static T ReplaceInfinities<T>(this T input, Dictionary<PropertyInfo, double> replacementValues, double factor = 1.0d, bool switchSign = false)
        {
            var props = input.GetType().GetProperties().Where(p => p.PropertyType == typeof(double));
            foreach (var propertyInfo in props)
            {
                var val = (double)propertyInfo.GetValue(input, null);
                if (!double.IsInfinity(val))
                {
                    continue;
                }

                // +inf and −inf get the same value. A property missing from the dictionary throws
                // KeyNotFoundException.
                propertyInfo.SetValue(input, replacementValues[propertyInfo]*factor, null);
            }

            return input;
        }

        public static T ReplaceInfinities<T>(this T input, Dictionary<PropertyInfo, Tuple<double, double>> replacementValues, double factor = 1.0d, bool switchSign = false)
        {
            var props = input.GetType().GetProperties().Where(p => p.PropertyType == typeof(double));
            foreach (var propertyInfo in props)
            {
                var val = (double)propertyInfo.GetValue(input, null);
                if (!double.IsInfinity(val))
                {
                    continue;
                }

                // Item1 plus Item2 times factor: with Item1 5, Item2 2 and factor 3, the
                // replacement is 11.
                propertyInfo.SetValue(input, replacementValues[propertyInfo].Item1 + replacementValues[propertyInfo].Item2 * factor, null);
            }

            return input;
        }

        #region shuffle

        static readonly Random rng = new Random();

        #endregion
    }
}
