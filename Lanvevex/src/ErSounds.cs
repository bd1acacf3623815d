using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Lanvevex
{
  /// Plays recorded sounds over the game's own for attacks, spells and skills.
  /// "player_sounds.bin" holds the takes of each event under its key.
  internal sealed class ErSounds : MonoBehaviour
  {
    private static readonly Dictionary<string, List<(float At, int Tree)>> Clips = [];
    private static Tree[] _trees;
    private const string GuardBreakFile = "599687853.ogg";
    private const float GuardBreakGain = 0.79f;
    private const string ParryFile = "842851583.ogg";
    private static bool _tried;
    // The cues each media file is used by.
    private static readonly Dictionary<int, HashSet<string>> Families = [];
    private static readonly Dictionary<string, AudioClip> Loaded = [];
    private static readonly Dictionary<string, ErSounds> Pending = [];

    private readonly List<(float Due, int Tree, float Volume)> _due = [];
    private readonly List<(float Due, int Tree, float Keep, Vector3? At)> _effects = [];

    public static void PlayEffect(Character who, int id, float delay = 0, float keep = 3, Vector3? at = null)
    {
      // A non-negative id looks up "s" plus the id and a negative one "c" plus its magnitude: 12
      // gives "s12", -12 gives "c12".
      if (who == null || !Load() || !Clips.TryGetValue(id >= 0 ? "s" + id : "c" + -id, out var takes))
        return;
      ErSounds controller = who.GetComponent<ErSounds>()
        ?? who.gameObject.AddComponent<ErSounds>();
      foreach ((float At, int Tree) take in takes)
      {
        // Tree indices come straight from the file, so one outside the loaded trees is skipped
        // rather than indexed.
        if (take.Tree < 0 || take.Tree >= _trees.Length) continue;
        // Due time in seconds: a take at 0.5 s with a delay of 0.2 s falls due 0.7 s from now.
        controller._effects.Add((Time.time + delay + take.At, take.Tree, keep, at));
        // Requesting every recording the take may pick starts its load now, because Clip returns
        // null until the file has been read.
        foreach (int media in _trees[take.Tree].All())
          controller.Clip(media + ".ogg");
      }
    }

    public static void PreloadEffects(Character who)
    {
      if (who == null || !Load()) return;
      ErSounds controller = who.GetComponent<ErSounds>()
        ?? who.gameObject.AddComponent<ErSounds>();
      foreach (KeyValuePair<string, List<(float At, int Tree)>> clip in Clips)
      {
        // Only keys of "s" or "c" followed by a digit are the ones PlayEffect builds; other cues
        // are left to their own preloads.
        if (clip.Key.Length <= 1) continue;
        if (clip.Key[0] is not ('s' or 'c') || !char.IsDigit(clip.Key[1])) continue;
        foreach ((float At, int Tree) take in clip.Value)
        {
          if (take.Tree < 0 || take.Tree >= _trees.Length) continue;
          foreach (int media in _trees[take.Tree].All())
            controller.Clip(media + ".ogg");
        }
      }
    }

    public static void PlaySignature(Character who, string clip, float late = 0f)
    {
      if (!Settings.GuardCounterSound.Value || who == null || !Load()
        || !Clips.TryGetValue(clip, out List<(float At, int Tree)> takes)) return;
      ErSounds controller = who.GetComponent<ErSounds>()
        ?? who.gameObject.AddComponent<ErSounds>();
      int own = 0;
      foreach ((float At, int Tree) in takes)
      {
        // Takes that share a recording with another cue are dropped, so only the cue's own takes
        // play.
        if (!Own(Tree, clip)) continue;
        // Subtracting the lateness keeps the takes in step with a cue that began earlier; a take
        // already past is due at once and plays on the next Update.
        controller._due.Add((Time.time + At - late, Tree, Settings.GuardCounterVolume.Value / 100f));
        own++;
        foreach (int media in _trees[Tree].All())
          controller.Clip(media + ".ogg");
      }
      if (Settings.EventLog.Value)
        Plugin.Report($"sound: {clip}: {own} of {takes.Count} sounds are its own");
    }

    /// <summary>
    /// Everything a clip has recorded at or before the given frame.
    /// </summary>
    public static void PlayAll(Character who, string clip, float toFrame = float.MaxValue)
    {
      if (who == null || !Load() || !Clips.TryGetValue(clip, out List<(float At, int Tree)> takes))
        return;
      ErSounds controller = who.GetComponent<ErSounds>()
        ?? who.gameObject.AddComponent<ErSounds>();
      foreach ((float At, int Tree) in takes)
      {
        // At is in seconds and toFrame in frames at 30 per second: a take at 0.5 s is frame 15 and
        // is skipped when toFrame is 10.
        if (At * 30 > toFrame || Tree < 0 || Tree >= _trees.Length) continue;
        controller._due.Add((Time.time + At, Tree, Settings.SkillVolume.Value / 100f));
        foreach (int media in _trees[Tree].All())
          controller.Clip(media + ".ogg");
      }
    }

    public static void Preload(Character who)
    {
      if (who == null) return;
      ErSounds controller = who.GetComponent<ErSounds>()
        ?? who.gameObject.AddComponent<ErSounds>();
      // These two files are requested even when the guard counter sound is off or the library is
      // missing, so the first guard break or parry is not lost to loading.
      controller.Clip(GuardBreakFile);
      controller.Clip(ParryFile);
      if (!Settings.GuardCounterSound.Value || !Load()) return;
      foreach (KeyValuePair<string, List<(float At, int Tree)>> clip in Clips)
      {
        // Only keys ending in "700" are preloaded, and only their own takes, the same ones
        // PlaySignature plays.
        if (!clip.Key.EndsWith("700")) continue;
        foreach ((float At, int Tree) in clip.Value)
        {
          if (!Own(Tree, clip.Key)) continue;
          foreach (int media in _trees[Tree].All())
            controller.Clip(media + ".ogg");
        }
      }
    }

    public static void PlayGuardBreak(Character who)
    {
      if (who == null || Settings.GuardBreakVolume.Value <= 0) return;
      ErSounds controller = who.GetComponent<ErSounds>()
        ?? who.gameObject.AddComponent<ErSounds>();
      // A clip not yet loaded returns null and this call stays silent; the file is read in the
      // background.
      AudioClip clip = controller.Clip(GuardBreakFile);
      if (clip != null)
        controller.Emit(clip, Settings.GuardBreakVolume.Value / 100f * GuardBreakGain, 1);
    }

    public static void PlayParry(Character who)
    {
      if (who == null) return;
      ErSounds controller = who.GetComponent<ErSounds>()
        ?? who.gameObject.AddComponent<ErSounds>();
      AudioClip clip = controller.Clip(ParryFile);
      if (clip != null)
        controller.Emit(clip, Settings.ParryVolume.Value / 100f, 1);
    }

    private void Update()
    {
      // Walked backwards so RemoveAt does not shift entries still to be visited.
      for (int i = _due.Count - 1; i >= 0; i--)
        if (_due[i].Due <= Time.time)
        {
          (_, int tree, float volume) = _due[i];
          _due.RemoveAt(i);
          // Pick draws again on every play, so a random choice can pick a different recording each
          // time.
          foreach (Recording sound in _trees[tree].Pick())
            Play(sound, volume);
        }
      for (int i = _effects.Count - 1; i >= 0; i--)
        if (_effects[i].Due <= Time.time)
        {
          (_, int tree, float keep, Vector3? at) = _effects[i];
          _effects.RemoveAt(i);
          foreach (Recording sound in _trees[tree].Pick())
          {
            AudioClip clip = Clip(sound.Media + ".ogg");
            if (clip == null) continue;
            // Decibels to a linear gain: -6 dB gives about 0.5, 0 dB gives 1.
            float volume = Mathf.Pow(10, Level(sound.Db, sound.DbFrom, sound.DbTo) / 20f);
            // Cents to a pitch ratio: 1200 gives 2 (an octave up), -1200 gives 0.5.
            float pitch = Mathf.Pow(2, Level(sound.Cents, sound.CentsFrom, sound.CentsTo) / 1200);
            AudioSource source = Emit(clip, volume * Settings.SkillVolume.Value / 100f, pitch, at);
            // The fade ends at keep or at the clip's real playing time, whichever is sooner: a 4 s
            // clip at pitch 2 lasts 2 s.
            source.gameObject.AddComponent<FadeOut>().Begin(source,
              Mathf.Min(keep, clip.length / Mathf.Max(0.05f, source.pitch)));
          }
        }
    }

    /// <summary>
    /// A take belongs to a cue only when every recording in it is used by that cue alone.
    /// </summary>
    private static bool Own(int tree, string clip)
    {
      if (tree < 0 || tree >= _trees.Length) return false;
      // The cue family is the key's last three characters, or the whole key when it is shorter.
      string family = clip.Substring(Math.Max(0, clip.Length - 3));
      foreach (int media in _trees[tree].All())
        if (!Families.TryGetValue(media, out HashSet<string> ours) || ours.Count != 1 || !ours.Contains(family))
          return false;
      return true;
    }

    private void Play(Recording sound, float volume)
    {
      AudioClip clip = Clip(sound.Media + ".ogg");
      if (clip == null) return;
      // A take with its own range of levels plays slightly differently every time: all the same if it does not.
      float level = Mathf.Pow(10, Level(sound.Db, sound.DbFrom, sound.DbTo) / 20f);
      float pitch = Mathf.Pow(2, Level(sound.Cents, sound.CentsFrom, sound.CentsTo) / 1200);
      Emit(clip, level * volume, pitch);
    }

    /// <summary>
    /// A 3D one-shot: linear rolloff, 1-40 m, not in the reverb zones, on the game's SFX mixer group.
    /// </summary>
    private AudioSource Emit(AudioClip clip, float volume, float pitch, Vector3? at = null)
    {
      GameObject body = new("lanvevex-sound");
      // Without a given point the sound comes from 1.2 m above the character's position.
      body.transform.position = at ?? transform.position + Vector3.up * 1.2f;
      AudioSource source = body.AddComponent<AudioSource>();
      source.clip = clip;
      source.spatialBlend = 1;
      source.rolloffMode = AudioRolloffMode.Linear;
      source.minDistance = 1;
      source.maxDistance = 40;
      source.bypassReverbZones = true;
      source.reverbZoneMix = 0;
      // Ride the game's own SFX group so its volume sliders move it.
      source.outputAudioMixerGroup = SfxGroup();
      // Gain above 0 dB can push the product past 1, e.g. +6 dB at full volume gives about 2,
      // which the clamp holds at 1.
      source.volume = Mathf.Clamp01(volume);
      source.pitch = pitch;
      source.Play();
      // Lifetime is the playing time at this pitch plus 0.2 s; the 0.05 floor keeps a zero or
      // negative pitch from dividing by zero.
      Destroy(body, clip.length / Mathf.Max(0.05f, source.pitch) + 0.2f);
      return source;
    }

    /// <summary>The game's SFX group; null before the mixer has loaded (the emission then plays without one).</summary>
    private static UnityEngine.Audio.AudioMixerGroup _sfx;
    private static UnityEngine.Audio.AudioMixerGroup SfxGroup()
    {
      // Until a group is found the lookup runs again on every emission; once found it is cached.
      if (_sfx == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
      {
        UnityEngine.Audio.AudioMixerGroup[] groups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
        _sfx = groups.Length != 0 ? groups[0] : null;
      }
      return _sfx;
    }

    /// <summary>
    /// Equal bounds mean no random range, and the stored value is used as it is.
    /// </summary>
    private static float Level(float value, float from, float to)
      => from != to ? value + UnityEngine.Random.Range(from, to) : value;

    private AudioClip Clip(string file)
    {
      // Loaded and Pending are static, so every character's controller shares one cache and one
      // load per file.
      if (Loaded.TryGetValue(file, out AudioClip clip)) return clip;
      string path = Path.Combine(Plugin.Dir, "sounds", file);
      if (!File.Exists(path))
      {
        // Also accepted: media files next to the plugin directly.
        path = Path.Combine(Plugin.Dir, file);
      }
      // Read on first use; the take stays silent until the clip is loaded, and it is cached afterwards.
      // A read stops with the character that started it, so once that one is gone the next to ask
      // starts it again.
      if (Pending.TryGetValue(file, out ErSounds loader) && loader != null) return null;
      Pending[file] = this;
      if (File.Exists(path))
        StartCoroutine(Fetch(file, path));
      return null;
    }

    private static System.Collections.IEnumerator Fetch(string file, string path)
    {
      using UnityEngine.Networking.UnityWebRequest request
        = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,
          AudioType.OGGVORBIS);
      yield return request.SendWebRequest();
      if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
      {
        AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
        if (clip != null)
          Loaded[file] = clip;
      }
      else
        Plugin.Report($"sound: could not read {path}: {request.error}");
    }

    /// <summary>Reads the library's sound file once; without one Lanvevex plays no recorded takes.</summary>
    private static bool Load()
    {
      // _trees is set only after a full parse and _tried blocks a second attempt, so a missing or
      // broken file is read once and Load keeps returning false.
      if (_trees != null) return true;
      if (_tried) return false;
      _tried = true;
      string path = Path.Combine(Plugin.Dir, "player_sounds.bin");
      if (!File.Exists(path))
      {
        Plugin.Report("sound: no player_sounds.bin (see README); the guard counter plays Valheim's swing only");
        return false;
      }
      try
      {
        using (BinaryReader r = new(File.OpenRead(path), Encoding.UTF8))
        {
          // A file of a different version would parse into garbage the decoder could not tell from real events.
          if (new string(r.ReadChars(4)) != "ERSD" || r.ReadUInt32() != 2)
            throw new InvalidDataException("not an ERSD v2 file");
          // Trees are stored in index order because takes refer to them by position.
          Tree[] trees = new Tree[r.ReadUInt32()];
          for (int i = 0; i < trees.Length; i++)
            trees[i] = ReadTree(r);
          for (uint count = r.ReadUInt32(); count > 0; count--)
          {
            // The name carries a one-byte length, so a key holds at most 255 bytes.
            string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
            int n = r.ReadUInt16();
            List<(float At, int Tree)> takes = new(n);
            for (int j = 0; j < n; j++)
              takes.Add((r.ReadSingle() / 30, (int)r.ReadUInt32()));
            // A name that appears twice keeps its last list of takes.
            Clips[name] = takes;
          }
          _trees = trees;
        }
        // What each tree needs, per cue (the key's last three characters): the ownership test compares these.
        foreach (KeyValuePair<string, List<(float At, int Tree)>> clip in Clips)
        {
          string family = clip.Key.Substring(Math.Max(0, clip.Key.Length - 3));
          foreach (var (_, tree) in clip.Value)
          {
            if (tree < 0 || tree >= _trees.Length) continue;
            foreach (int media in _trees[tree].All())
            {
              if (!Families.TryGetValue(media, out HashSet<string> cues)) Families[media] = cues = [];
              cues.Add(family);
            }
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        Plugin.Report($"sound: could not read {path}: {ex.Message}");
        return false;
      }
    }

    private static Tree ReadTree(BinaryReader r)
    {
      // Kind 0 is a recording, 1 a random choice, and any other value a choice that plays every
      // child.
      byte kind = r.ReadByte();
      if (kind == 0)
        return new Leaf { Sound = new Recording
        {
          Media = (int)r.ReadUInt32(),
          Db = r.ReadSingle(), DbFrom = r.ReadSingle(), DbTo = r.ReadSingle(),
          Cents = r.ReadSingle(), CentsFrom = r.ReadSingle(), CentsTo = r.ReadSingle()
        } };
      Tree[] children = new Tree[r.ReadUInt16()];
      for (int i = 0; i < children.Length; i++)
        children[i] = ReadTree(r);
      return new Choice { Children = children, Random = kind == 1 };
    }

    /// <summary>One take: a clip from our media library and how loud and how high, each with an
    /// optional random range.</summary>
    private sealed class Recording
    {
      public int Media;
      public float Db, DbFrom, DbTo, Cents, CentsFrom, CentsTo;
    }

    /// <summary>A tree of takes: a Leaf is a media library's recording; a Random Choice picks one child; a Choice plays them all.</summary>
    private abstract class Tree
    {
      /// <summary>What it says now: every recording, a Random choice drawing once for all its branches.</summary>
      public abstract IEnumerable<Recording> Pick();
      /// <summary>Every recording it may say, chosen or not; what has to be loaded first.</summary>
      public abstract IEnumerable<int> All();
    }

    private sealed class Leaf : Tree
    {
      public Recording Sound;
      public override IEnumerable<Recording> Pick() { yield return Sound; }
      public override IEnumerable<int> All() { yield return Sound.Media; }
    }

    private sealed class Choice : Tree
    {
      public Tree[] Children;
      public bool Random;
      public override IEnumerable<Recording> Pick()
      {
        if (Children.Length == 0) yield break;
        // The integer Random.Range excludes its upper bound, so the index always stays within
        // Children.
        IEnumerable<Tree> chosen = Random ? [Children[UnityEngine.Random.Range(0, Children.Length)]] : Children;
        foreach (Tree tree in chosen)
          foreach (Recording sound in tree.Pick())
            yield return sound;
      }

      public override IEnumerable<int> All()
      {
        foreach (Tree child in Children)
          foreach (int media in child.All())
            yield return media;
      }
    }
  }
}
