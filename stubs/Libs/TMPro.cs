// Stand-in for TextMesh Pro (TMPro) and Unity's UI graphics (UnityEngine.UI) and text core (UnityEngine.TextCore):
// text and image components and sprite assets as plain data; nothing is drawn. Plain; not Unity's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public int pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }

    public struct GlyphMetrics
    {
        /// <summary>
        /// The arguments are dropped and nothing is stored, unlike Unity's GlyphMetrics, whose
        /// size, bearings and advance read back as passed.
        /// </summary>
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
        }
    }

    public struct GlyphRect
    {
        /// <summary>
        /// The position and size are dropped and not stored, unlike Unity's GlyphRect, which keeps
        /// them.
        /// </summary>
        public GlyphRect(int x, int y, int width, int height)
        {
        }
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513 }
    public enum TextOverflowModes { Overflow = 0 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
        public FaceInfo faceInfo { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_SpriteGlyph
    {
        /// <summary>
        /// None of the arguments are kept, unlike TextMesh Pro's sprite glyph, which stores its
        /// index, metrics, rect, scale and atlas index.
        /// </summary>
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
        }
    }

    public class TMP_SpriteCharacter
    {
        /// <summary>
        /// The unicode value, sprite asset and glyph are dropped here, where TextMesh Pro's sprite
        /// character keeps them.
        /// </summary>
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph)
        {
        }

        public string name { get; set; }
        public float scale { get; set; } = 1f;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public string m_Version;
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();

        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();

        // Text is never laid out here, so there are no lookup tables to rebuild.
        public void UpdateLookupTables() { }
    }

    public class TMP_Settings : ScriptableObject
    {
        /// <summary>Null unless a host sets one.</summary>
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }

    public class MaterialReferenceManager
    {
        // Nothing renders text here, so a registered asset is not kept.
        public static void AddSpriteAsset(TMP_SpriteAsset spriteAsset) { }
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex = Shader.PropertyToID("_MainTex");
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
