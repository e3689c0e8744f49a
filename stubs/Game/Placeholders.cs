// Stand-in placeholders: namespaces that a plug-in imports and uses nothing of.
namespace RoR2.CharacterAI { internal static class Placeholder { } }
namespace RoR2.Navigation { internal static class Placeholder { } }
namespace RoR2.Artifacts { internal static class Placeholder { } }
namespace RoR2.ExpansionManagement { internal static class Placeholder { } }
namespace RoR2.UI { internal static class Placeholder { } }
namespace RoR2.ContentManagement { internal static class Placeholder { } }
namespace UnityEngine.Bindings { internal static class Placeholder { } }
