using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalneVio.Utils.Common
{
    public static class ParallelAsync
    {
        /// <summary>
        /// Runs body for every item, at most maxAtOnce at a time; a failure is rethrown.
        /// </summary>
        public static async Task ForeachAsync<T>(IEnumerable<T> items, int maxAtOnce, Func<T, Task> body)
        {
            await Parallel.ForEachAsync(items, new ParallelOptions { MaxDegreeOfParallelism = maxAtOnce }, async (item, _) => await body(item));
        }
    }
}
