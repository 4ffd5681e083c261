// Stand-in for InControl (see README): src/ names nothing from it, it only imports the namespace.
namespace InControl
{
    // Keeps `using InControl;` valid.
    public static class InControlPlaceholder
    {
    }
}
