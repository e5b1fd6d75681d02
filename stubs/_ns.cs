namespace UnityEngine { class _P{} } namespace UnityEngine.UI { class _P{} } namespace UnityEngine.EventSystems { class _P{} }
namespace UnityEngine.Rendering { class _P{} } namespace UnityEngine.Rendering.HighDefinition { class _P{} }
namespace UnityEngine.InputSystem { class _P{} } namespace UnityEngine.InputSystem.Utilities { class _P{} } namespace UnityEngine.InputSystem.UI { class _P{} } namespace UnityEngine.InputSystem.Controls { class _P{} }
namespace UnityEngine.AI { class _P{} } namespace UnityEngine.Audio { class _P{} } namespace UnityEngine.SceneManagement { class _P{} }
namespace UnityEngine.Networking { class _P{} } namespace UnityEngine.TextCore { class _P{} } namespace UnityEngine.TextCore.LowLevel { class _P{} }
namespace UnityEngine.LowLevel { class _P{} } namespace UnityEngine.Animations { class _P{} } namespace UnityEngine.PlayerLoop { class _P{} }
namespace Unity.Netcode { class _P{} } namespace Unity.Netcode.Components { class _P{} } namespace Unity.Collections { class _P{} }
namespace TMPro { class _P{} } namespace BepInEx { class _P{} } namespace BepInEx.Configuration { class _P{} } namespace BepInEx.Logging { class _P{} } namespace BepInEx.Bootstrap { class _P{} }
namespace GameNetcodeStuff { class _P{} } namespace DunGen { class _P{} } namespace Unity { class _P{} }
