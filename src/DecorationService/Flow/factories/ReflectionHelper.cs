/*
 * Instantiates a type named in full from T's assembly by its parameterless constructor, cast to T.
 */
namespace CalneVio.DecorationService.Flow.factories
{
    public static class ReflectionHelper
    {
        public static T GetInstance<T>(string classFullName)
        {
            return (T)System.Activator.CreateInstance(typeof(T).Assembly.GetType(classFullName));
        }
    }
}
