// Stand-in for TextMesh Pro's text components: they hold their text and draw nothing.
namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.MonoBehaviour { public string text { get; set; } = ""; }
    public class TextMeshProUGUI : TMP_Text { }
}
