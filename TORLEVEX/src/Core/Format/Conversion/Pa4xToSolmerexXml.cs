/*
 * Builds the text of the XML sidecar files as strings, with no file I/O, and each method returns
 * one whole document that starts with an XML declaration. Some documents are assembled line by
 * line with a StringBuilder, and others are raw interpolated string literals whose layout follows
 * the literal. Names passed by callers go through Esc in the StringBuilder methods. XML fragments
 * and attribute strings passed by callers are inserted verbatim, so they must already be well
 * formed. Cross-document references are fixed here: file names such as Main.ssn and Main.mid, and
 * track numbers 9 to 16, 21, 25, 27 and 28. These only resolve if the referenced files and tracks
 * are written to match.
 */
using System.Security;

using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Conversion;

// SOLMEREX サイドカー XML のうち、Import が持つ情報から直接導出できる出力を純テキストで組み立てる
// 共有ヘルパー。パス等のハードコードをここへ集める。
internal static class Pa4xToSolmerexXml
{
    /// <summary>
    /// Line terminator for the StringBuilder-built documents; the raw literal methods take their
    /// line breaks from the literal itself, and StyleInnerSessionXml uses AppendLine instead.
    /// </summary>
    private const string Crlf = "\r\n";

    // Main.stf(ステージ記述)。LIVE SET ボタンごとの LiveSetLink、Setupclip、Tempo、Track1..8 と
    // スタイルトラック(Track9 以降)の mute、Pad1〜4 を出力する。Pad1〜4 は
    // "mute=\"0\" trackroute=\"3\"" 固定。
    internal static string StageDescriptionXml(
        int usPerBeat, bool[] styleMutes,
        IEnumerable<(int Button, int Scene, int Track)> liveSetLinks)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>").Append(Crlf);
        sb.Append("<STAGE version=\"2\" release=\"0\" type=\"1\">").Append(Crlf);
        // RESOURCE mainsessionname="Main.ssn" は固定で出力する。
        sb.Append("  <RESOURCE mainsessionname=\"Main.ssn\"/>").Append(Crlf);
        // Every link uses the fixed source scene1=0, track1=8, and only the button and the target
        // scene2/track2 come from the caller; an empty sequence emits no LiveSetLink elements.
        foreach (var (button, scene, track) in liveSetLinks)
        {
            sb.Append($"  <LiveSetLink button=\"{button}\" scene1=\"0\" track1=\"8\"" +
                $" scene2=\"{scene}\" track2=\"{track}\"/>").Append(Crlf);
        }
        sb.Append("  <PARAMS>").Append(Crlf);
        // Setupclip は常に scene1 / track9 を指す。
        sb.Append("    <Setupclip scene=\"1\" track=\"9\"/>").Append(Crlf);
        // Tempo は 1 拍あたりのマイクロ秒。
        sb.Append($"    <Tempo value=\"{usPerBeat}\"/>").Append(Crlf);
        // Tracks 1 to 8 are always written unmuted; this method gives the caller no way to mute
        // them.
        for (int t = 1; t <= 8; t++)
        {
            sb.Append($"    <Track{t}Params mute=\"0\" fxGroup=\"0\"/>").Append(Crlf);
        }
        // Style mutes start at Track9, so styleMutes[0] becomes Track9Params and an 8-element
        // array ends at Track16Params; true writes mute="1". The array length alone decides how
        // many style tracks appear.
        for (int t = 0; t < styleMutes.Length; t++)
        {
            sb.Append($"    <Track{9 + t}Params mute=\"{(styleMutes[t] ? 1 : 0)}\"" +
                " fxGroup=\"0\"/>").Append(Crlf);
        }
        for (int p = 1; p <= 4; p++)
        {
            sb.Append($"    <Pad{p}Params mute=\"0\" trackroute=\"3\"/>").Append(Crlf);
        }
        sb.Append("  </PARAMS>").Append(Crlf);
        sb.Append("</STAGE>").Append(Crlf);
        return sb.ToString();
    }

    // 外側のセッション記述(Scene1.scn を 1 本だけ持つ、maxtracks=28)。
    internal static string OuterSessionDescriptionXml()
    {
        // The closing quotes set the indentation that is stripped, so the XML lines start at
        // column zero; the result has no trailing line break, unlike the StringBuilder documents.
        return
            """
            <?xml version="1.0" encoding="utf-8" standalone="yes"?>
            <SESSION version="1" release="0" maxtracks="28">
              <RESOURCE scenenum="1" name="Scene1.scn"/>
              <PARAMS><NextClips/><NextScenes/></PARAMS>
            </SESSION>
            """;
    }

    // Scene1.scn。StyleClip(track9..16/27/28)、PadClip 群、KeybSetArray(track21)、
    // ChordClip(track25)を参照する。
    internal static string OuterSceneDescriptionXml(
        string stcName, IEnumerable<(string Name, int Track, string Alias)> pads, string ksaName,
        string chordClipName = null)
    {
        const string Q = "\"";
        var sb = new System.Text.StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>").Append(Crlf);
        sb.Append("<SCENE>").Append(Crlf);
        // The StyleClip's ten slots map t1..t8 to tracks 9..16 and t9, t10 to tracks 27 and 28.
        sb.Append($"  <RESOURCE name={Q}{Esc(stcName)}{Q} type=\"StyleClip\" numoftracks=\"10\"" +
            " t1=\"9\" t2=\"10\" t3=\"11\" t4=\"12\" t5=\"13\" t6=\"14\" t7=\"15\" t8=\"16\"" +
            " t9=\"27\" t10=\"28\"/>").Append(Crlf);
        // Each pad becomes one PadClip RESOURCE in input order; the alias attribute is omitted
        // entirely when Alias is null, and both name and alias are escaped.
        foreach (var (name, track, alias) in pads)
        {
            sb.Append($"  <RESOURCE name={Q}{Esc(name)}{Q} type=\"PadClip\"" +
                (alias is null ? "" : $" alias={Q}{Esc(alias)}{Q}") +
                $" track={Q}{track}{Q}/>").Append(Crlf);
        }
        // KeybSetArray は ksaName があるときだけ出力(track21)。
        if (ksaName is not null)
        {
            sb.Append($"  <RESOURCE name={Q}{Esc(ksaName)}{Q} type=\"KeybSetArray\"" +
                " track=\"21\"/>").Append(Crlf);
        }
        // ChordClip は chordClipName があるときだけ出力(track25)。
        if (chordClipName is not null)
        {
            const int ChordTrack = 25;
            sb.Append($"  <RESOURCE name={Q}{Esc(chordClipName)}{Q} type=\"ChordClip\"" +
                $" track={Q}{ChordTrack}{Q}/>").Append(Crlf);
        }
        // OctaveTuning は常時出力。
        sb.Append("  <PARAMS>").Append(Crlf);
        sb.Append("    <OctaveTuning tracks=\"0\"/>").Append(Crlf);
        sb.Append("  </PARAMS>").Append(Crlf);
        sb.Append("</SCENE>").Append(Crlf);
        return sb.ToString();
    }

    // track21 の KeybSetArray クリップ。ksNames を c1 から順に属性として並べる。
    internal static string KeybSetArrayXml(IReadOnlyList<string> ksNames)
    {
        const string Q = "\"";
        var sb = new System.Text.StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>").Append(Crlf);
        sb.Append(
            $"<CLIP type=\"KeybSetArray\" subtype=\"4\" version=\"0\" release=\"1\">").Append(Crlf);
        // Attributes are numbered from 1 by list position, so ["A", "B"] yields c1="A" c2="B"; an
        // empty list gives a bare <RESOURCE/>.
        sb.Append("  <RESOURCE").Append(string.Concat(
            ksNames.Select((n, j) => $" c{j + 1}={Q}{Esc(n)}{Q}"))).Append("/>").Append(Crlf);
        sb.Append("  <PARAMS>").Append(Crlf);
        sb.Append("    <Sync start=\"4\" startrec=\"4\"/>").Append(Crlf);
        sb.Append("  </PARAMS>").Append(Crlf);
        sb.Append("</CLIP>").Append(Crlf);
        return sb.ToString();
    }

    // track25 の ChordClip 本体(Main.mid 参照 + 調情報)。
    internal static string ChordClipXml(int keyRoot, bool keyMinor)
    {
        const string Q = "\"";
        var sb = new System.Text.StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>").Append(Crlf);
        sb.Append(
            "<CLIP type=\"ChordClip\" version=\"0\" release=\"4\">").Append(Crlf);
        sb.Append($"  <RESOURCE name={Q}Main.mid{Q}/>").Append(Crlf);
        sb.Append("  <PARAMS>").Append(Crlf);
        sb.Append($"    <Sync start=\"4\" startrec=\"4\" sync=\"2\"/>").Append(Crlf);
        sb.Append("    <TimeStretching numerator=\"1\" denominator=\"1\"/>").Append(Crlf);
        sb.Append($"    <Loop number=\"-1\" length=\"-1\"/>").Append(Crlf);
        sb.Append($"    <Start fineSlide=\"0\" measure=\"0\"/>").Append(Crlf);
        sb.Append($"    <Pitch/>").Append(Crlf);
        // keyRoot is written unchanged; mode1 is 1 for minor and 0 for major.
        sb.Append($"    <OriginalKey root1=\"{keyRoot}\" mode1=\"{(keyMinor ? 1 : 0)}\"/>").Append(Crlf);
        sb.Append("  </PARAMS>").Append(Crlf);
        sb.Append("</CLIP>").Append(Crlf);
        return sb.ToString();
    }

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities, so a
    /// caller-supplied name cannot break out of the attribute quotes.
    /// </summary>
    private static string Esc(string s) => SecurityElement.Escape(s);

    // StyleClip(.stc)。trackRoutes は Bass/Drum/Perc/Acc1..5 の 8 トラック分の TrackRoute。
    internal static string StyleClipXml(
        int bpm, string initialAttributes, string fillAndKeyRange, int?[] trackRoutes)
    {
        // initialAttributes is appended directly after "<Initial", so it must be empty or begin
        // with a space; fillAndKeyRange is inserted verbatim on its own line. trackRoutes is read
        // at indexes 0..7 in Bass, Drum, Perc, Acc1..Acc5 order, so it needs at least eight
        // entries (fewer throws IndexOutOfRangeException) and any extras are ignored.
        return $"""
            <?xml version="1.0" encoding="utf-8" standalone="yes"?>
            <CLIP type="StyleClip" version="0" release="7">
              <RESOURCE name="Main.ssn" complement="MFX.mid"/>
              <PARAMS>
                <Sync start="4" startrec="4"/>
                <Initial{initialAttributes}/>
                {fillAndKeyRange}
                <Tempo bpm="{bpm}"/>
                {string.Concat(new[] { "Bass", "Drum", "Perc", "Acc1", "Acc2", "Acc3", "Acc4", "Acc5" }
                    .Select((t, i) => $"<{t}Params{StyleTrackParams.TrackRouteAttribute(
                        trackRoutes[i])}/>"))}
                <ChordFollow value="262143"/>
              </PARAMS>
            </CLIP>
            """;
    }

    // スタイル内側の Main.ssn。scenes を RESOURCE に並べ、track1..10 にロール 0..9 を割り当てる。
    internal static string StyleInnerSessionXml(
        List<(int Num, int Role, string FileName)> scenes, string nextScenesAttributes)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>");
        sb.AppendLine("<SESSION version=\"1\" release=\"0\" maxtracks=\"10\">");
        foreach (var (num, role, file) in scenes)
        {
            // Scenes are written in list order, with number, role and file name as given.
            sb.AppendLine($"  <RESOURCE scenenum=\"{num}\" role=\"{role}\" name=\"{file}\"/>");
        }
        // nextScenesAttributes follows the element name directly, so it must be empty or start
        // with a space; PARAMS opens on this same line and closes with SESSION below.
        sb.AppendLine($"  <PARAMS><NextClips/><NextScenes{nextScenesAttributes}/>");
        for (int t = 1; t <= 10; t++)
        {
            // Track t gets role t - 1, so track 1 has role 0 and track 10 has role 9, covering all
            // ten tracks of maxtracks="10".
            sb.AppendLine($"    <TrackRole track=\"{t}\" role=\"{t - 1}\"/>");
        }
        sb.AppendLine("  </PARAMS></SESSION>");
        return sb.ToString();
    }

    // スタイルのシーン記述。Bass/Drum/Perc/Acc1..5 の PadClip(track1..8)と拍子、octaveTuning を出力する。
    internal static string StyleSceneDescriptionXml(int numerator, int denominatorPower, string octaveTuning)
    {
        // The denominator attribute receives the power of two, not the note value, so 6/8 is
        // written numerator="6" denominator="3". octaveTuning sits right after TimeSignature
        // inside PARAMS, so it must be a complete element or empty.
        return $"""
            <?xml version="1.0" encoding="utf-8" standalone="yes"?>
            <SCENE>
              <RESOURCE name="Bass.pdc" type="PadClip" track="1"/>
              <RESOURCE name="Drum.pdc" type="PadClip" track="2"/>
              <RESOURCE name="Perc.pdc" type="PadClip" track="3"/>
              <RESOURCE name="Acc1.pdc" type="PadClip" track="4"/>
              <RESOURCE name="Acc2.pdc" type="PadClip" track="5"/>
              <RESOURCE name="Acc3.pdc" type="PadClip" track="6"/>
              <RESOURCE name="Acc4.pdc" type="PadClip" track="7"/>
              <RESOURCE name="Acc5.pdc" type="PadClip" track="8"/>
              <PARAMS><TimeSignature numerator="{numerator}" denominator="{denominatorPower}" beatsubdivisions="1"/>{octaveTuning}</PARAMS>
            </SCENE>
            """;
    }

    // Pad クリップ(.pdc)。trackParams/originalChord/chordTable は呼び出し側で組み立てた XML 断片。
    internal static string PadClipXml(
        string patternType, int start, bool loops, int sync, string originalChord, string trackParams, string chordTable)
    {
        // When loops is true, Loop number and length are both -1; when false, both are 0. start
        // and sync fill the Sync element while startrec stays 4. The three fragments are inserted
        // verbatim in trackParams, originalChord, chordTable order.
        return $"""
            <?xml version="1.0" encoding="utf-8" standalone="yes"?>
            <CLIP type="PadClip" version="0" release="4">
              <RESOURCE name="Main.mid"/>
              <PARAMS>
                <Sync start="{start}" startrec="4" sync="{sync}"/>
                <TimeStretching numerator="1" denominator="1"/>
                <Loop number="{(loops ? -1 : 0)}" length="{(loops ? -1 : 0)}"/>
                <Start fineSlide="0"/>
                <MidiEffect type="0" attenuation="5" interval="0" deltatime="5" repetitions="1" wetonly="no"/>
                <EQSetting dryOff="0" bypass="0" trim="99" highGain="0" midGain="0" lowGain="0" midFreq="0"/>
                <OctaveTuning tracks="0"/>
                <Pattern type="{patternType}"/>
                {trackParams}
                {originalChord}
                {chordTable}
              </PARAMS>
            </CLIP>
            """;
    }

    // KeyboardSetClip(Lower/Upper1..3 の各パート設定)。controls は呼び出し側で組み立てた XML 断片。
    internal static string KeyboardSetClipXml(PerformanceTrackSound[] parts, string controls)
    {
        // Part i becomes Track{i+1}Params, so parts[0] is Track1Params. The route attribute is
        // derived from RouteBits through StyleTrackParams, and each element wraps the child XML
        // that KeyboardSetParams returns for the same index. The RESOURCE line below names four
        // track files regardless of how many parts are passed.
        string trk = string.Concat(parts.Select((part, i) =>
            $"<Track{i + 1}Params mute=\"{(part.Muted ? 1 : 0)}\"" +
            $"{StyleTrackParams.TrackRouteAttribute(StyleTrackParams.TrackRoute(part.RouteBits))}" +
            $" dynamicrangelow=\"{part.VelocityLow}\" dynamicrangehigh=\"{part.VelocityHigh}\"" +
            $" keyrangelow=\"{part.KeyLow}\" keyrangehigh=\"{part.KeyHigh}\">" +
                $"{KeyboardSetParams.TrackChildrenXml(i)}</Track{i + 1}Params>"));
        return $"""
            <?xml version="1.0" encoding="utf-8" standalone="yes"?>
            <CLIP type="KeyboardSetClip" subtype="4" version="1" release="0">
              <RESOURCE track1="Lower.mid" track2="Upper1.mid" track3="Upper2.mid" track4="Upper3.mid" complement="MFX.mid"/>
              <PARAMS>
                <Sync start="4" startrec="4"/>
                <Lower use="1"/>
                {trk}
                {controls}
              </PARAMS>
            </CLIP>
            """;
    }
}
