// Stands in for Carrot2's document-source namespaces, which AllanexMap imports without using a member.
namespace Org.Carrot2.Source
{
    internal static class Namespace
    {
    }
}

namespace Org.Carrot2.Source.Lucene
{
    internal static class Namespace
    {
    }
}
