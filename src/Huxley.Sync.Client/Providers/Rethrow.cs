/*
 * A two-valued choice whose default value, 0, is Yes.
 */
namespace Huxley.Sync.Client.Providers
{
    public enum Rethrow
    {
        Yes,

        No,
    }
}
