/*
 * Describes a capture session as a source identity, settings, selected presets and device names,
 * optionally refined by either one rectangular grid or one key/velocity zone plan per preset.
 * Validate checks that these parts agree; NotesFor, VelocitiesFor, TakesFor and Estimate then read
 * whichever layout is present, preferring zone plans, then grids, then the settings. Takes lazily
 * yields CaptureTake records preset by preset, and each take's Id joins a cached preset hash with
 * zero-padded note, velocity and repetition numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

/// <summary>A deterministic multi-velocity, study-backed capture plan.</summary>
public sealed record CapturePlan(SourceIdentity Source, CaptureSettings Settings, FactoryPreset[] Presets, string AudioDevice, string MidiDevice)
{
    /// <summary>
    /// Zone plans and grids cannot both be present; Validate rejects that combination.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PresetCaptureZones[]? ZonePlans { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PresetCaptureGrid[]? Grids { get; init; } 
    /// <summary>The matching discovery plan that proved a grid reachable and EditBlock-comparable.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CapturePlan? DiscoveryRequest { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DiscoveryVersion { get; init; }
    /// <summary>
    /// Excluded from serialization and recomputed on every access.
    /// </summary>
    [JsonIgnore]
    public string Hash => SamplerJson.Hash(this);
    /// <summary>A zone-only machine preparation copy, omitting optional study/discovery data that is irrelevant to the bank writer.</summary>
    public CapturePlan WithoutPlanning() => this with { Grids = null, ZonePlans = null, DiscoveryRequest = null, DiscoveryVersion = null };

    /// <summary>Checks provenance and the deterministic m/n-velocity capture grid.</summary>
    public void Validate() {
        // Settings are validated before their note range and velocities are used below.
        Settings.Validate();
        if (!ModelPack.Models.Contains(Source.Model) || string.IsNullOrWhiteSpace(Source.OsVersion) || string.IsNullOrWhiteSpace(Source.CatalogHash) || string.IsNullOrWhiteSpace(AudioDevice) || string.IsNullOrWhiteSpace(MidiDevice)) throw new InvalidDataException("Source OS, catalog and explicit audio/MIDI device identities are required.");
        // This also rejects a forged preset-strip key whose manifest hash, identifier, WAV length or PCM differs from its sealed source.
        new ModelPack { Model = Source.Model, Version = Source.CatalogVersion, Presets = Presets }.Validate(false);
        // These optional probe artifacts must be internally coherent and bound to the denominator actually being executed.
        if (DiscoveryRequest is null != (DiscoveryVersion is null) || DiscoveryVersion is not null && string.IsNullOrWhiteSpace(DiscoveryVersion))
            throw new InvalidDataException("A discovery version is required only for a discovery probe session.");
        // The discovery request must pass its own validation and match this plan's source, presets
        // and devices.
        if (DiscoveryRequest is { } request)
        {
            // Only one level of nesting is allowed; a request carrying its own discovery request
            // is rejected before it is validated.
            if (request.DiscoveryRequest is not null) throw new InvalidDataException("Discovery probe sessions cannot have grids or nested discovery requests.");
            request.Validate();
            if (request.Source != Source || !request.Presets.SequenceEqual(Presets) || request.AudioDevice != AudioDevice || request.MidiDevice != MidiDevice)
                throw new InvalidDataException("The discovery request must match the probe source, presets and audio/MIDI devices.");
        }
        if (Grids is not null)
        {
            // Equal counts plus distinct non-blank ids, together with the lookup below, give each
            // selected preset exactly one grid.
            if (Grids.Length != Presets.Length || Grids.Any(g => g is null || string.IsNullOrWhiteSpace(g.PresetId)) || Grids.Select(g => g.PresetId).Distinct().Count() != Grids.Length) throw new InvalidDataException("Capture grids must contain exactly one grid per selected preset.");
            // Duplicate preset ids would make ToDictionary throw ArgumentException here rather
            // than InvalidDataException.
            var lookup = Presets.ToDictionary(p => p.Id);
            foreach (var grid in Grids)
            {
                if (!lookup.TryGetValue(grid.PresetId, out var preset)) throw new InvalidDataException("A capture grid refers to an unselected preset.");
                // Sorting the distinct values must reproduce the array, so [36, 48, 60] passes
                // while [48, 36] or [36, 36] fails; roots must lie in 0..127 and velocities in
                // 1..127.
                if (grid.Roots is null || grid.Roots.Length == 0 || grid.Roots.Any(n => n is < 0 or > 127) || !grid.Roots.SequenceEqual(grid.Roots.Distinct().OrderBy(n => n)) || grid.Velocities is null || grid.Velocities.Length is < 1 or > 127 || grid.Velocities.Any(v => v is < 1 or > 127) || !grid.Velocities.SequenceEqual(grid.Velocities.Distinct().OrderBy(v => v))) throw new InvalidDataException("Capture grid roots and velocities must be unique, strictly increasing MIDI values.");
                // A preset with its key follower off can still receive every MIDI key (all produce the study's single pitch).
                if (preset.OneShot)
                {
                    // 128 distinct, in-range, ascending roots can only be 0 through 127.
                    if (grid.Roots.Length != 128) throw new InvalidDataException("One-shot capture grids must retain all 128 keys; silent probes do not prove keys empty.");
                }
                else
                {
                    // When explicit notes are given, their minimum and maximum bound the range;
                    // for example {40, 52, 45} gives 40..52. Otherwise LowNote..HighNote is used.
                    int low = Settings.ExplicitNotes.Length != 0 ? Settings.ExplicitNotes.Min() : Settings.LowNote, high = Settings.ExplicitNotes.Length != 0 ? Settings.ExplicitNotes.Max() : Settings.HighNote;
                    // Only the endpoints are pinned; the interior roots may be any ascending
                    // subset.
                    if (grid.Roots[0] != low || grid.Roots[^1] != high) throw new InvalidDataException("Melodic capture grids must include and stay within the authorized minimum and maximum keys.");
                }
            }
        }
        if (ZonePlans is not null)
        {
            // The distinct-id count is checked here; an id that names no selected preset is caught
            // by the lookup below as a missing zone plan.
            if (Grids is not null || ZonePlans.Length != Presets.Length || ZonePlans.Select(p => p.PresetId).Distinct().Count() != Presets.Length) throw new InvalidDataException("Choose exactly one zone plan per preset, without a rectangular grid.");
            foreach (var preset in Presets)
            {
                var zones = ZonePlans.SingleOrDefault(p => p.PresetId == preset.Id)?.Zones ?? throw new InvalidDataException("Missing preset zones.");
                // One-shot presets span the full 0..127 key range; melodic presets use the same
                // bounds as the grid check.
                int low = preset.OneShot ? 0 : Settings.ExplicitNotes.Length != 0 ? Settings.ExplicitNotes.Min() : Settings.LowNote, high = preset.OneShot ? 127 : Settings.ExplicitNotes.Length != 0 ? Settings.ExplicitNotes.Max() : Settings.HighNote;
                foreach (var z in zones)
                {
                    // Each zone must lie inside the range, with roots starting at LowKey, ending
                    // at HighKey and strictly increasing. Velocities must be non-empty, strictly
                    // increasing and inside the zone's velocity range. One-shot zones must cover a
                    // single key.
                    if (z.LowKey < low || z.HighKey > high || z.HighKey < z.LowKey || z.LowVelocity < 1 || z.HighVelocity > 127 || z.HighVelocity < z.LowVelocity || z.Roots.Length == 0 || z.Roots[0] != z.LowKey || z.Roots[^1] != z.HighKey || !z.Roots.SequenceEqual(z.Roots.Distinct().OrderBy(n => n)) || z.Velocities.Length == 0 || z.Velocities.Any(v => v < z.LowVelocity || v > z.HighVelocity) || !z.Velocities.SequenceEqual(z.Velocities.Distinct().OrderBy(v => v)) || (preset.OneShot && z.LowKey != z.HighKey))
                        throw new InvalidDataException("Invalid key/velocity zone or root coverage.");
                    if (z.GainCurve is not null)
                    {
                        VelocityGain.Validate(z.GainCurve);
                        // A gain curve is tied to exactly one sampled velocity, and all of its
                        // points must fall inside the zone's velocity span.
                        if (z.Velocities.Length != 1 || z.GainCurve.Any(p => p.Velocity < z.LowVelocity || p.Velocity > z.HighVelocity)) throw new InvalidDataException("A measured gain curve requires one sample velocity inside its programmed zone.");
                    }
                }
                // For every key, the zones covering it, ordered by LowVelocity, must tile 1..127
                // with no gap or overlap. Zones 1-63 and 64-127 advance next 1→64→128 and pass.
                // Zones 1-63 and 60-127 fail at 60≠64. A key with no zone leaves next at 1.
                for (int key = low; key <= high; key++)
                {
                    int next = 1;
                    foreach (var z in zones.Where(z => key >= z.LowKey && key <= z.HighKey).OrderBy(z => z.LowVelocity))
                    {
                        if (z.LowVelocity != next) throw new InvalidDataException("Capture zones overlap or leave a velocity gap.");
                        next = z.HighVelocity + 1;
                    }
                    if (next != 128) throw new InvalidDataException("Capture zones leave a key or velocity gap.");
                }
            }
        }
    }

    /// <summary>
    /// For zone plans the notes are the distinct ascending union of all zone roots; Single throws
    /// if the preset has no entry.
    /// </summary>
    public int[] NotesFor(FactoryPreset p) => ZonePlans is null ? Grids is null ? Settings.NotesFor(p) : Grids.Single(g => g.PresetId == p.Id).Roots : [.. ZonePlans.Single(g => g.PresetId == p.Id).Zones.SelectMany(z => z.Roots).Distinct().Order()];
    /// <summary>
    /// Settings velocities are returned sorted; zone plans give the distinct union of zone
    /// velocities.
    /// </summary>
    public int[] VelocitiesFor(FactoryPreset p) => ZonePlans is null ? Grids is null ? [.. Settings.Velocities.Order()] : Grids.Single(g => g.PresetId == p.Id).Velocities : [.. ZonePlans.Single(g => g.PresetId == p.Id).Zones.SelectMany(z => z.Velocities).Distinct().Order()];

    /// <summary>The authorized measured-gain rule for a zone-plan take. A take never silently borrows another velocity layer's profile.</summary>
    public CaptureZone? ZoneFor(CaptureTake take) => ZonePlans?.Single(p => p.PresetId == take.Preset.Id).Zones.Single(z => z.Roots.Contains(take.Note) && z.Velocities.Contains(take.Velocity));

    public IEnumerable<CaptureTake> Takes()
    {
        foreach (var p in Presets)
            foreach (var t in TakesFor(p)) yield return t;
    }

    public IEnumerable<CaptureTake> TakesFor(FactoryPreset p)
    {
        if (ZonePlans is not null)
        {
            // Zones are emitted in stored order, with repetitions innermost. A root shared by two
            // zones is paired only with each zone's own velocities, never with the union.
            foreach (var z in ZonePlans.Single(g => g.PresetId == p.Id).Zones)
            {
                foreach (int n in z.Roots)
                    foreach (int v in z.Velocities)
                        for (int r = 0; r < Settings.Repetitions; r++) yield return new CaptureTake(p, n, v, r);
            }
            // Stops here so zone-plan presets do not also fall through to the rectangular
            // enumeration.
            yield break;
        }
        // Rectangular layout: notes × velocities × repetitions, so 3 notes, 2 velocities and 2
        // repetitions yield 12 takes.
        foreach (int n in NotesFor(p))
        {
            int[] velocities = VelocitiesFor(p);
            foreach (int v in velocities) for (int r = 0; r < Settings.Repetitions; r++) yield return new CaptureTake(p, n, v, r);
        }
    }

    /// <summary>A deliberately conservative upper-bound estimate for both time and storage. The planned hold is demonstrated sounding; the measured release wait adds a released completion margin.</summary>
    public CaptureEstimate Estimate()
    {
        long takes = 0; double milliseconds = 0, audibleMilliseconds = 0;
        foreach (var p in Presets)
        {
            // Counts takes the same way TakesFor enumerates them, per zone for zone plans and as a
            // product otherwise.
            long presetTakes = ZonePlans is null ? (long)NotesFor(p).Length * VelocitiesFor(p).Length * Settings.Repetitions : ZonePlans.Single(g => g.PresetId == p.Id).Zones.Sum(z => (long)z.Roots.Length * z.Velocities.Length * Settings.Repetitions);
            takes += presetTakes;
            // Each preset adds one ProgramDelayMs, and each take adds pre-roll, hold, maximum
            // release and gap.
            milliseconds += Settings.ProgramDelayMs + presetTakes * (Settings.PreRollMs + Settings.HoldFor(p) + Settings.MaxReleaseMs + Settings.GapMs);
            // Audible time leaves out gaps and program delays because only recorded audio takes
            // storage.
            audibleMilliseconds += presetTakes * (Settings.PreRollMs + Settings.HoldFor(p) + Settings.MaxReleaseMs);
        }
        // Bytes are seconds × sample rate × block align; 1000 ms at 48000 Hz with block align 8
        // gives 384000 bytes.
        long captured = (long)Math.Ceiling(audibleMilliseconds / 1000.0 * Settings.Format.SampleRate * Settings.Format.BlockAlign);
        // Adds a fixed 4096 bytes of per-take allowance on top of the raw audio.
        long bytes = captured + takes * 4096;
        // Reserves 15% headroom plus 64 MiB; the checked conversion throws OverflowException
        // instead of wrapping if the result exceeds a long.
        return new(takes, TimeSpan.FromMilliseconds(milliseconds), bytes, checked((long)(bytes * 1.15) + 64L * 1024 * 1024));
    }
}

/// <summary>One key/velocity/repetition. A stable identifier makes resume exact.</summary>
public sealed record CaptureTake(FactoryPreset Preset, int Note, int Velocity, int Repetition)
{
    /// <summary>
    /// Caches one hash per preset instance, keyed by reference, so repeated Id reads reuse it; an
    /// entry is dropped once its preset is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<FactoryPreset, string> Ids = new();
    /// <summary>
    /// Yields ids like "&lt;16 hash chars&gt;-n060-v100-r00" for note 60, velocity 100, repetition
    /// 0, so the same preset and coordinates always produce the same id.
    /// </summary>
    [JsonIgnore] public string Id => $"{Ids.GetValue(Preset, static p => SamplerJson.Hash(p)[..16])}-n{Note:D3}-v{Velocity:D3}-r{Repetition:D2}";
}
