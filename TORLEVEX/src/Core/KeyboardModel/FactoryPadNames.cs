/*
 * Keeps the stock pad-name lists of each keyboard family as packed string constants and hands out
 * one group of names at a time. A caller passes a family code, a pad kind and a zero-based group
 * number; Groups normalizes the family and kind, finds the matching row in Tables, splits that
 * text into groups and entries, and caches the result. For then picks one group from that array,
 * and HasList only asks whether any groups exist. Several families share one constant, so a change
 * to a list applies to every family whose Tables row points at it. The parse cache is shared
 * across threads and is guarded by one lock.
 */
using System.Collections.Generic;

namespace TORLEVEX.Core.KeyboardModel;

// ============================================================================================
// FACTORY PAD NAMES — the stock pad names of each keyboard family.
//
// Every stock MAIN_*_NAME panel takes NUMBER = its place in the catalog. Each list below holds
// one group per line ('\n'), with the entries of a group separated by '|'.
// ============================================================================================

/// <summary>
/// Catalog-name access for the stock <c>MAIN_* cat</c> panels.
/// </summary>
public static class FactoryPadNames
{
    /// <summary>The keyboard's own name strings, one group per line.</summary>
    private const string Pa800HitPads =
        "88 Cowbell|88 Crash|China|Crash 1|Crash 2|Rev. Cymbal|Ride 1|Ride 2|Ride Bell|Splash|Sticks|Rim-Shot|Hi Tom Flam|Mid Tom Flam|Low Tom Flam|Tom Flam End|Drum Single A|Drum Single B|Drum Single C|Drum Single D|Drum Sing.HouseA|Drum Sing.HouseB|Drum Sing.HouseC|Drum Sing.HouseD|Drum Kit A|Drum Kit B|Drum Kit C|Drum Kit D|Drum Kit E|Drum Kit F\n" +
        "Agogo 1|Agogo 2|Castanet 1|Castanet 2|Conga Hi|Conga Low|Conga Mute|Conga Slap|Cowbell|Cuica 1|Cuica 2|Jingle Bell|Long Guiro|Short Guiro|Open Bells|Rain Stick|Tamb. Acc. 1|Tamb. Acc. 2|Tamb. Open|Tamb. Push|Timbale Hi|Timbale Low|Timbale Rim 1|Timbale Rim 2|Triangle 1|Triangle 2|Vibra Slap|Whistle 1|Whistle 2|Windchimes 1|Windchimes 2|Windchimes 3\n" +
        "Baja 1|Baja 2|China Gong|Darbuka 1|Darbuka 2|Darbuka 3|Darbuka 4|Darbuka 5|Darbuka 6|Darbuka 7|Darbuka 8|Davul|Douf Rim Ak|Dragon Gong|Hollo 1|Hollo 2\n" +
        "Kup 1|Kup 2|Kup 3|Kup 4|Ramazan 1|Ramazan 2|Ramazan 3|Rek Dom Ak|Rik 1|Rik 2|Rik 3|Sagat 1|Sagat 2|Tef 1|Tef 2|Tef 3|Tef 4|Tef 5|Tef 6\n" +
        "Brass Fall|Orch.Cymbal 1|Orch.Cymbal 2|Orch. Hit|Orch. Snare|Orch. Sn. Roll|Timpani 1|Timpani 2|Timpani 3|Timpani 4|Orchestra Tutti\n" +
        "Cosmic|VCF Modulation|Planet Lead|Brightness|Crystal|New Age Pad|Fifths Lead|Calliope|Caribbean|Rezbo|Digital Polisix|Motion Raver|Moving Bell|Elastick Pad|Rave|Dance Remix|Vintage Sweep|You Decide\n" +
        "Aah !|Hit it !|Laughing|Scream|Uuh !|Yeah ! 1|Yeah ! 2\n" +
        "Blk Funk 1 A|Blk Funk 1 B|Blk Funk 1 C|Blk Funk 1 D|Blk Funk 2 A|Blk Funk 2 B|Blk Funk 2 C|Blk Funk 2 D|Blk Organ A|Blk Organ B|Blk Organ C|Blk Organ D|Blk Choir A|Blk Choir B|Blk Choir C|Blk Choir D\n" +
        "Applause|Bird 1|Bird 2|Cat|Church Bell|Crickets|Dist. Slide 1|Dist. Slide 2|Dog|Door Creak|Door Slam|Foosteps 1|Foosteps 2|Heart Beat|Horse Gallop|Lion|Scratch 1|Scratch 2|Scratch 3|Scratch 4|Scratch 5|Scratch 6|Stadium\n" +
        "Bubble|Car Crash|Car Engine|Car Pass|Car Stop|Explosion|Gun Shot|Helicopter|Jet Plane|Laser Gun|Machine Gun|Phone Ring|Punch|River|Seashore|Siren|Starship|Thunder|Train|Wind";

    /// <summary>
    /// Ten groups in the same order as Pa4xSequencePads. Only the position of a name inside its
    /// group counts as the catalog NUMBER, so entries must not be reordered or removed. The text at
    /// a shared position can differ between the two families: group 9, index 19 is "Primavera" here
    /// and "Spring" in Pa4xSequencePads. Callers that look names up by position get each family's
    /// own spelling, while matching names across families would miss those entries.
    /// </summary>
    private const string Pa800SequencePads =
        "Drum DrumBasSolo|Drum Snare Solo|Drum 8 Bt Easy|Drum 8 Bt Medium|Drum Rock 1|Drum Rock 2|Drum Brush 1 3/4|Drum Brush 2 3/4|Drum Disco 1|Drum Disco 2|Drum Disco 3|Drum Disco 4|Drum Funk 1|Drum Funk 2|Drum Brush Shuff|Drum Latin|Drum Progressiv1|Drum Progressiv2|Drum Fill 1|Drum Fill 2|Drum Break|Drum End\n" +
        "Perc FingerSnap|Perc Triang.+HH|Perc Latin 1|Perc Latin 2|Perc Latin 3|Perc Mix|Perc Soft|Perc Conga|Perc Conga+Ride|Perc Conga+Mix|Perc Conga+Bongo|Perc Conga+Tamb.|Perc Shaker|Perc Shak+Tamb 1|Perc Shak+Tamb 2|Perc Shak+Cong 1|Perc Shak+Cong 2|Perc Tambourine1|Perc Tambourine2|Perc Tamb+Conga1|Perc Tamb+Conga2|Perc Guiro+Bongo|Perc Cowbel+Tamb|Perc 3/4|Perc 6/8\n" +
        "Grv Drum 1|Grv Drum 2|Grv Brush|Grv Jazzy|Grv Latin|Grv HipHop 1|Grv HipHop 2|Grv HipHop 3|Grv HipHop 4|Grv HipHop 5|Grv HipHop 6|Grv Funk 1|Grv Funk 2|Grv Funk 3|Grv House 1|Grv House 2|Grv Analog|Grv Garage 1|Grv Garage 2|Grv Dance 1|Grv Dance 2|Grv Techno 1|Grv Techno 2\n" +
        "Bass Pick Easy|Bass Pick Med.|Bass Pick Busy|Bass Finger Easy|Bass Finger Med.|Bass Finger Walk|Bass Latin|Bass Slap|Bass Digital|Bass Synth|Bass DigiFilter1|Bass DigiFilter2|Bass DigiFilter3\n" +
        "Piano Accomp 1|Piano Accomp 2|Piano Accomp 3|Piano Accomp 4|Piano Accomp 5|Piano Accomp 6|Piano Accomp 7|Piano Accomp 8|Piano Accomp 9|Piano Arpeg. 1|Piano Arpeg. 2|Piano Arp 1 3/4|Piano Arp 2 3/4|Piano Arp Down|Piano Arp Up|Piano Rhythm 1/8|Piano Rhythm1/8T|Piano Latin Rock|Piano Salsa 1|Piano Salsa 2|Pno GlissDwnWhit|Pno GlissUpWhite|Pno GlissDwnBlak|Pno GlissUpBlack|Honky End\n" +
        "Gtr Steel Strum1|Gtr Steel Strum2|Gtr Steel Strum3|Gtr Steel Strum4|Gtr Steel Strum5|Gtr Steel Strum6|GtSteelStrum 3/4|Gtr Steel Arp 1|Gtr Steel Arp 2|Gtr Steel Arp 3|GtrSteel Arp 6/8|Gtr Steel Mute 1|Gtr Steel Mute 2|Guitar Country|Gtr Nylon Strum1|Gtr Nylon Strum2|Gtr Nylon Strum3|Gtr Nylon Strum4|Gtr Nylon Strum5|Gtr Nylon Strum6|Gtr Nylon Arp 1|Gtr Nylon Arp 2|Gtr Nylon Arp 3|GtrNylon Arp 3/4\n" +
        "Timpani Roll 1|Timpani Roll 2|Orch. Tutti 1|Orch. Tutti 2|Orch. Tutti 3|Orch. Tutti 4|Orch. Harp 1|Orch. Harp 2|Orch. Harp 3|Orch. Harp 4|Orch. Harp 5|French Horns 1|French Horns 2|Strings 1|Strings 2|Strings 3|Strings 4|Strings 5|Strings 6|Strings 7\n" +
        "Solo Marimba|Solo Kalimba 1|Solo Kalimba 2|Solo Steel Drums|Solo Vibes|Solo Gtr Dist.|Solo Slide Steel|Solo Banjo|Solo Violin|Solo Harpsi 3/4|Solo Harpsi 4/4|Solo Gtr Funk|Solo Piano 1|Solo Piano 2|Solo Piano 3|Solo Piano 4|Solo Synth 1|Solo Synth 2|Solo Synth 3|Solo Synth 4|Solo Synth 5|Solo Synth 6|Solo Guitar 1|Solo Guitar 2|Solo Guitar 3\n" +
        "Synth Seq 1|Synth Seq 2|Synth Seq 3|Synth Seq 4|Synth Seq 5|Synth Seq 6|Synth Seq 7|Synth Seq 8|Synth Seq 9|Synth Seq 10|Synth Seq 11|Synth Portam. 1|Synth Portam. 2|Synth Portam. 3|Synth Portam. 4|Synth Filter 1|Synth Filter 2|Synth Pad Panned|Synth Master Pad|Synth Dark Pad\n" +
        "Military 1|Military 2|Military 3|Military 4|Horror 1|Horror 2|Horror 3|Horror 4|Lullaby 1|Lullaby 2|Nature - River|Nature - Storm|Metronome 3/4|PreCount 3/4|Metronome 4/4|PreCount 4/4|PreCount 4/4 Dbl|Toccata|5th Intro|Primavera|Circus 1|Circus 2";

    /// <summary>
    /// Hit pad names for the PA4X, PA700 and PA1000 families. The 10 groups follow the order of
    /// Pa800HitPads, and the last group has one more entry at its end. Positions before that entry
    /// line up with Pa800HitPads.
    /// </summary>
    private const string Pa4xHitPads =
        "88 Cowbell|88 Crash|China|Crash 1|Crash 2|Rev. Cymbal|Ride 1|Ride 2|Ride Bell|Splash|Sticks|Rim-Shot|Hi Tom Flam|Mid Tom Flam|Low Tom Flam|Tom Flam End|Drum Single A|Drum Single B|Drum Single C|Drum Single D|Drum Sing.HouseA|Drum Sing.HouseB|Drum Sing.HouseC|Drum Sing.HouseD|Drum Kit A|Drum Kit B|Drum Kit C|Drum Kit D|Drum Kit E|Drum Kit F\n" +
        "Agogo 1|Agogo 2|Castanet 1|Castanet 2|Conga Hi|Conga Low|Conga Mute|Conga Slap|Cowbell|Cuica 1|Cuica 2|Jingle Bell|Long Guiro|Short Guiro|Open Bells|Rain Stick|Tamb. Acc. 1|Tamb. Acc. 2|Tamb. Open|Tamb. Push|Timbale Hi|Timbale Low|Timbale Rim 1|Timbale Rim 2|Triangle 1|Triangle 2|Vibra Slap|Whistle 1|Whistle 2|Windchimes 1|Windchimes 2|Windchimes 3\n" +
        "Baya 1|Baya 2|China Gong|Darbuka 1|Darbuka 2|Darbuka 3|Darbuka 4|Darbuka 5|Darbuka 6|Darbuka 7|Darbuka 8|Davul|Douf Rim Ak|Dragon Gong|Hollo 1|Hollo 2\n" +
        "Kup 1|Kup 2|Kup 3|Kup 4|Ramazan 1|Ramazan 2|Ramazan 3|Rek Dom Ak|Rik 1|Rik 2|Rik 3|Sagat 1|Sagat 2|Tef 1|Tef 2|Tef 3|Tef 4|Tef 5|Tef 6\n" +
        "Brass Fall|Orch.Cymbal 1|Orch.Cymbal 2|Orch. Hit|Orch. Snare|Orch. Sn. Roll|Timpani 1|Timpani 2|Timpani 3|Timpani 4|Orchestra Tutti\n" +
        "Cosmic|VCF Modulation|Planet Lead|Brightness|Crystal|New Age Pad|Fifths Lead|Calliope|Caribbean|Rezbo|Digital Polisix|Motion Raver|Moving Bell|Elastick Pad|Rave|Dance Remix|Vintage Sweep|You Decide\n" +
        "Aah !|Hit it !|Laughing|Scream|Uuh !|Yeah ! 1|Yeah ! 2\n" +
        "Blk Funk 1 A|Blk Funk 1 B|Blk Funk 1 C|Blk Funk 1 D|Blk Funk 2 A|Blk Funk 2 B|Blk Funk 2 C|Blk Funk 2 D|Blk Organ A|Blk Organ B|Blk Organ C|Blk Organ D|Blk Choir A|Blk Choir B|Blk Choir C|Blk Choir D\n" +
        "Applause|Birds 1|Birds 2|Cat|Church Bell|Crickets|Dist. Slide 1|Dist. Slide 2|Dog|Door Creak|Door Slam|Footsteps 1|Footsteps 2|Heart Beat|Horse Gallop|Lion|Scratch 1|Scratch 2|Scratch 3|Scratch 4|Scratch 5|Scratch 6|Stadium\n" +
        "Bubble|Car Crash|Car Engine|Car Pass|Car Stop|Explosion|Gun Shot|Helicopter|Jet Plane|Laser Gun|Machine Gun|Phone Ring|Punch|River|Seashore|Siren|Starship|Thunder|Train|Wind|Side Wind";

    /// <summary>
    /// Sequence pad names for the PA4X, PA700 and PA1000 families, in the same 10-group order as
    /// Pa800SequencePads. The synth group and the last group each have entries appended, so
    /// positions already shared with Pa800SequencePads stay where they are.
    /// </summary>
    private const string Pa4xSequencePads =
        "Drum DrumBasSolo|Drum Snare Solo|Drum 8 Bt Easy|Drum 8 Bt Medium|Drum Rock 1|Drum Rock 2|Drum Brush 1 3/4|Drum Brush 2 3/4|Drum Disco 1|Drum Disco 2|Drum Disco 3|Drum Disco 4|Drum Funk 1|Drum Funk 2|Drum Brush Shuff|Drum Latin|Drum Progressiv1|Drum Progressiv2|Drum Fill 1|Drum Fill 2|Drum Break|Drum End\n" +
        "Perc FingerSnap|Perc Triang.+HH|Perc Latin 1|Perc Latin 2|Perc Latin 3|Perc Mix|Perc Soft|Perc Conga|Perc Conga+Ride|Perc Conga+Mix|Perc Conga+Bongo|Perc Conga+Tamb.|Perc Shaker|Perc Shak+Tamb 1|Perc Shak+Tamb 2|Perc Shak+Cong 1|Perc Shak+Cong 2|Perc Tambourine1|Perc Tambourine2|Perc Tamb+Conga1|Perc Tamb+Conga2|Perc Guiro+Bongo|Perc Cowbel+Tamb|Perc 3/4|Perc 6/8\n" +
        "Grv Drum 1|Grv Drum 2|Grv Brush|Grv Jazzy|Grv Latin|Grv HipHop 1|Grv HipHop 2|Grv HipHop 3|Grv HipHop 4|Grv HipHop 5|Grv HipHop 6|Grv Funk 1|Grv Funk 2|Grv Funk 3|Grv House 1|Grv House 2|Grv Analog|Grv Garage 1|Grv Garage 2|Grv Dance 1|Grv Dance 2|Grv Techno 1|Grv Techno 2\n" +
        "Bass Pick Easy|Bass Pick Med.|Bass Pick Busy|Bass Finger Easy|Bass Finger Med.|Bass Finger Walk|Bass Latin|Bass Slap|Bass Digital|Bass Synth|Bass DigiFilter1|Bass DigiFilter2|Bass DigiFilter3\n" +
        "Piano Accomp 1|Piano Accomp 2|Piano Accomp 3|Piano Accomp 4|Piano Accomp 5|Piano Accomp 6|Piano Accomp 7|Piano Accomp 8|Piano Accomp 9|Piano Arpeg. 1|Piano Arpeg. 2|Piano Arp 1 3/4|Piano Arp 2 3/4|Piano Arp Down|Piano Arp Up|Piano Rhythm 1/8|Piano Rhythm1/8T|Piano Latin Rock|Piano Salsa 1|Piano Salsa 2|Pno GlissDwnWhit|Pno GlissUpWhite|Pno GlissDwnBlak|Pno GlissUpBlack|Honky End\n" +
        "Gtr Steel Strum1|Gtr Steel Strum2|Gtr Steel Strum3|Gtr Steel Strum4|Gtr Steel Strum5|Gtr Steel Strum6|GtSteelStrum 3/4|Gtr Steel Arp 1|Gtr Steel Arp 2|Gtr Steel Arp 3|GtrSteel Arp 6/8|Gtr Steel Mute 1|Gtr Steel Mute 2|Guitar Country|Gtr Nylon Strum1|Gtr Nylon Strum2|Gtr Nylon Strum3|Gtr Nylon Strum4|Gtr Nylon Strum5|Gtr Nylon Strum6|Gtr Nylon Arp 1|Gtr Nylon Arp 2|Gtr Nylon Arp 3|GtrNylon Arp 3/4\n" +
        "Timpani Roll 1|Timpani Roll 2|Orch. Tutti 1|Orch. Tutti 2|Orch. Tutti 3|Orch. Tutti 4|Orch. Harp 1|Orch. Harp 2|Orch. Harp 3|Orch. Harp 4|Orch. Harp 5|French Horns 1|French Horns 2|Strings 1|Strings 2|Strings 3|Strings 4|Strings 5|Strings 6|Strings 7\n" +
        "Solo Marimba|Solo Kalimba 1|Solo Kalimba 2|Solo Steel Drums|Solo Vibes|Solo Gtr Dist.|Solo Slide Steel|Solo Banjo|Solo Violin|Solo Harpsi 3/4|Solo Harpsi 4/4|Solo Gtr Funk|Solo Piano 1|Solo Piano 2|Solo Piano 3|Solo Piano 4|Solo Synth 1|Solo Synth 2|Solo Synth 3|Solo Synth 4|Solo Synth 5|Solo Synth 6|Solo Guitar 1|Solo Guitar 2|Solo Guitar 3\n" +
        "Synth Seq 1|Synth Seq 2|Synth Seq 3|Synth Seq 4|Synth Seq 5|Synth Seq 6|Synth Seq 7|Synth Seq 8|Synth Seq 9|Synth Seq 10|Synth Seq 11|Synth Portam. 1|Synth Portam. 2|Synth Portam. 3|Synth Portam. 4|Synth Filter 1|Synth Filter 2|Synth Pad Panned|Synth Master Pad|Synth Dark Pad|Side Line Buzz|Side Line Lab\n" +
        "Military 1|Military 2|Military 3|Military 4|Horror 1|Horror 2|Horror 3|Horror 4|Lullaby 1|Lullaby 2|Nature – River|Nature – Storm|Metronome 3/4|PreCount 3/4|Metronome 4/4|PreCount 4/4|PreCount 4/4 Dbl|Toccata|5th Intro|Spring|Circus 1|Circus 2|Side Wind";

    /// <summary>
    /// The only list served under the "factory" kind, and the only one for PA5X; it has no "hit" or
    /// "sequence" row. It holds twelve groups arranged differently from the older lists, so
    /// positions do not carry over between them. For example, "Crash 1" sits at group 0, index 3 in
    /// Pa800HitPads but at group 8, index 23 here. Any code that maps a pad from an older family to
    /// a PA5X pad cannot reuse the group and index.
    /// </summary>
    private const string Pa5xFactoryPads =
        "Finger Snap UpBeat|Hand Clap UpBeat|Shaker & Conga 1|Shaker & Conga 2|Shaker & Tambourine 1|Shaker & Tambourine 2|Shaker & Tambourine 3|Shaker Riff|Tambourine & Clap|Tambourine & Clap Shuffle|Tamb 8th Onbeat|Tamb 8th Backbeat|Tamb 8th OnbeatShuffle|Tamb 8th Backbeat Shuffle|Tamb 16th Onbeat|Tamb 16th Backbeat|Tamb 16th Onbeat Shuffle|Tamb 16th Backbeat Shuffle|Tamb 16th Note 4th|Tamb 16th Note Backbeat|Tambourine UpBeat|Conga & Bongo|Conga & Mixed|Conga & Ride|Conga & Tambourine 1|Conga & Tambourine 2|Conga & Tambourine 3|Conga Riff|Beguine Conga|Bongo & Guiro|Soft Percussion|Bossa Element|3/4 Percussion|6/8 Percussion|Cowbell & Tambourine|Cowbell Beat|Hi-Hat UpBeat|Guiro & Maracas|Hi-Hat & Triangle|Maracas & Claves|Latin Percussion 1|Latin Percussion 2|Mambo Element 1|Mambo Element 2|Salsa Element 1|Salsa Element 2|Samba Element 1|Samba Element 2|Rhumba Element 1|Rhumba Element 2|Rhumba Percussion|Mixed Percussion\n" +
        "Darbuka Loop 1|Darbuka Loop 2|Darbuka Loop 3|Darbuka Loop 4|Darbuka Loop 5|Davul Loop|Dumbek Loop 1|Dumbek Loop 2|Dumbek Loop 3|Dumbek Loop 4|Bendir Loop|Ramazan Loop|Tef Loop 1|Tef Loop 2|Tef Loop 3|Sagat Loop 1|Sagat Loop 2|Tefzil Loop|Zil Loop 1|Zil Loop 2\n" +
        "Piano Acc Legato 1|Piano Acc Legato 2|Piano Acc Staccato Hi|Piano Acc Staccato Low|Piano Bossa|Piano Acc 1|Piano Acc 2|Piano Acc 3|Piano Acc 4|Piano Gospel|Piano Ballad King|Piano 6/8|Piano Arpeggio 1|Piano Arpeggio 2|Piano Arp Shuffle|3/4 Piano Arp 1|3/4 Piano Arp 2|Piano Latin Rock|Piano Arp Down|Piano Arp Up|Piano Rhythm 1/8|Piano Rhythm 1/8T|Piano Accomp 1|Piano Accomp 2|Piano Accomp 3|Piano Accomp 4|Piano Accomp 5|Piano Accomp 6|Piano Salsa 1|Piano Salsa 2|Piano UpBeat 1|Piano UpBeat 2|Pno Gliss. Down White|Pno Gliss. Down Black|Pno Gliss. Up White|Pno Gliss. Up Black|Honky End\n" +
        "Beat Strum 1|Beat Strum 2|Beat Strum 3|Beat Strum 4|Contemporary Strum|Ballad Arpeggio 1|Ballad Arpeggio 2|Ballad Strum 1|Ballad Strum 2|Latin Strum|Country Strum 1|Country Strum 2|Country Strum 3|Country Strum 4|Country Strum 16 Beat|Country Strum Shuffle|Country Arpeggio 3/4 1|Country Arpeggio 3/4 2|Ballroom Arpeggio 3/4|Ballroom Strum 3/4|Steel Gtr Strum 1|Steel Gtr Strum 2|Steel Gtr Strum 3|Steel Gtr Strum 4|Steel Gtr Strum 5|Steel Gtr Strum 6|Steel Gtr Strum 7|Steel Gtr Strum 8|Steel Gtr Strum 9|Steel Gtr Strum 10|Steel Gtr Strum 11|Steel Gtr Strum 12|Steel Gtr Mute 1|Steel Gtr Mute 2|3/4 Steel Gtr Strum|Steel Gtr Arp 1|Steel Gtr Arp 2|Steel Gtr Arp 3|Steel Gtr Arp 4|6/8 Steel Gtr Arp|Nylon Gtr Strum 1|Nylon Gtr Strum 2|Nylon Gtr Strum 3|Nylon Gtr Strum 4|Nylon Gtr Strum 5|Nylon Gtr Strum 6|Nylon Gtr Strum 7|Steel Gtr Pick 1|Steel Gtr Pick 2|Steel Gtr Country|Nylon Gtr Arp 1|Nylon Gtr Arp 2|Nylon Gtr Arp 3|3/4 Nylon Gtr Arp\n" +
        "Electric Gtr Strum|Electric Gtr Shuffle 1|Electric Gtr Shuffle 2|Electric Gtr UpBeat 1|Electric Gtr UpBeat 2|Electric Gtr Arp|6/4 Electric Gtr Arp 1|6/4 Electric Gtr Arp 2|6/8 Electric Gtr Arp 1|6/8 Electric Gtr Arp 2|Electric Gtr 5th|Country Gtr 1|Country Gtr 2|3/4 Country Gtr 1|3/4 Country Gtr 2|Electric Gtr Mute|Electric Gtr Mute 8th|Electric Gtr Funk|Electric Gtr Funk Wah|Distortion Mute Gtr|Electric Gtr Wah 1|Electric Gtr Wah 2\n" +
        "Strings 1|Strings 2|Strings 3|Strings 4|Strings 5|Strings 6|Strings 7|Orch. Snare Roll|Orch. Snare|Orch. Tutti|Orch. Cymbal|Timpani 1|Timpani 2|Timpani 3|Timpani 4|Timpani Roll 1|Timpani Roll 2|Violin Solo|Brass Fall|Brass Up|French Horns 1|French Horns 2|5th Intro|Spring|Toccata|Orch. End 1|Orch. End 2|Orch. End 3|Orch. End 4|Orch. Hit|Orch. Harp 1|Orch. Harp 2|Orch. Harp 3|Orch. Harp 4|Orch. Harp 5\n" +
        "Cinematic Impact 1|Cinematic Impact 2|Cinematic Impact 3|Cinematic Impact 04|Cinematic Impact 05|Cinematic Impact 06|Cinematic Impact 07|Cinematic Impact 08|Cinematic Impact 09|Cinematic Impact 10|Cinematic Bang 01|Cinematic Bang 02|Cinematic Bang 03|Cinematic Bang 04|Cinematic Bang 05|Cinematic Bang 06|Cinematic Bang 07|Cinematic Bang 08|Cinematic Bang 09|Cinematic Bang 10|Atmos Melody 1|Atmos Melody 2|Atmos Melody 3|Atmos Melody 4|Atmos Melody 5|Atmos Melody 6|Atmos Melody 7|Atmos Melody 8|Atmos Melody 9|Atmos Melody 10|Atom Seq 1|Atom Seq 2|Atom Seq 3|Atom Seq 4|Atom Seq 5|Atom Seq 6|Atom Seq 7|Atmos Lead|Dreaming 100 BPM|Flying Saucer|Horror 1|Horror 2|Horror 3|Horror 4|Horror 5|Horror 6|Horror 7|Bang Industry 1|Bang Industry 2|Bang Metal\n" +
        "BigSweep|DarkStack|DistGhost|DoubleSynth|Leadspace|Modulead|NextDance|RudeOct|SquarePulse|StrumPluck|SummitPulse|SynthPianoid|ThinPulSeq|TranceFilter|TriangleNoise|Sq Synth 1|Sq Synth 2|Sq Synth 3|Sq Synth 4|Sq Synth 5|Synth PAD 1|Synth PAD 2|Synth PAD 3|Synth PAD 4|Synth PAD 5|Synth PAD 6|Synth PAD 7|Arpeggio Triangle 1|Arpeggio Triangle 2|One Note Arpeggiator|Bass Arpeggiator 1|Bass Arpeggiator 2|Bass One Note UpBeat|Bass One Note Massive 1 Bar|Percussive Chords 1|Vintage 1|Vintage 2|S&H Chords 1|S&H Chords 2|Chord Dance Syn|Synth Rhythm 1|Synth Rhythm 2|Synth Rhythm 3|Synth Rhythm 4|Lead Arpeggio|Solo Arpeggio 1|Solo Arpeggio 2|Synth Filter 1|Synth Filter 2|Sine Arpeggiator|Fat UpBeat|Pad UpBeat|Reso UpBeat|Synth UpBeat|Dark Pad|Bass DigiFilter 1|Bass DigiFilter 2|Panned Synth|Reso Rhythm|Matrix Pad|80’s Sequence|5/16 Synth|Electro Sequence|Vintage Sweep\n" +
        "Kick 1|Kick 2|Kick 3|Kick 4|Snare 1|Snare 2|Snare 3|Snare 4|Snare Roll|Rimshot|Brush 1|Brush 2|Brush 3|Brush 4|Sticks|Tom 1|Tom 2|Tom 3|Tom 4|Tom 5|Hi-Hat 1|Hi-Hat 2|Hi-Hat 3|Crash 1|Crash 2|Ride 1|Ride 2|Ride Bell|Splash|China|Reverse Cymbal|Dance Kick 1|Dance Kick 2|Dance Snare 1|Dance Snare 2|Analog Kick|Analog Snare|Analog Tom 1|Analog Tom 2|Analog Tom 3|Analog Hi-Hat 1|Analog Hi-Hat 2|Analog Crash|Analog Cowbell|Analog Tambourine|Metronome\n" +
        "Timbale Hi|Timbale Low|Timbale Rim 1|Timbale Rim 2|Triangle 1|Triangle 2|Whistle Latin 1|Whistle Latin 2|Agogo 1|Agogo 2|Windchimes 1|Windchimes 2|Windchimes 3|Castanet 1|Castanet 2|Conga Hi|Conga Low|Conga Mute|Conga Slap|Cowbell|Tambourine Acc. 1|Tambourine Acc. 2|Tambourine Open|Tambourine Push|Cuica 1|Cuica 2|Jingle Bell|Guiro Long|Guiro Short|Vibra Slap|Open Bells|Rain Stick\n" +
        "Baya 1|Baya 2|Darbuka 1|Darbuka 2|Darbuka 3|Darbuka 4|Darbuka 5|Darbuka 6|Darbuka 7|Darbuka 8|Bendir 1|Bendir 2|Bendir 3|Bendir 4|China Gong|Davul|Dumbek 1|Dumbek 2|Dumbek 3|Dumbek 4|Douf Rim Ak|Kup 1|Kup 2|Kup 3|Kup 4|Hollo 1|Hollo 2|Ramazan 1|Ramazan 2|Ramazan 3|Dragon Gong|Rek Dom Ak|Sagat 1|Sagat 2|Tef 1|Tef 2|Tef 3|Tef 4|Tef 5|Tef 6|Rik 1|Rik 2|Rik 3\n" +
        "Aah!|Alarm|Applause|Birds 1|Birds 2|Bubble|Car Crash|Car Engine|Car Pass|Car Stop|Cat|Church Bell|Circus 1|Circus 2|Circus 3|Clock Set|Countdown|Crickets|Distortion Slide 1|Distortion Slide 2|Dog|Door Creak|Door Slam|Drink 1|Drink 2|Drink 3|Drink 4|Explosion|Footsteps 1|Footsteps 2|Gingle Bells|Gun Shot|Heart Beat|Helicopter|Hit It!|Honk 1|Honk 2|Horse Gallop|Jet Plane|Laser Gun|Laughing|Lion|Lullaby 1|Lullaby 2|Machine Gun 1|Machine Gun 2|Military 1|Military 2|Military 3|Military 4|3/4 Metronome|4/4 Metronome|4/4 PreCount|4/4 PreCount Double|3/4 PreCount|Quiz 1|Quiz 2|Quiz 3|Quiz 4|Quiz 5|Phone Ring|Punch|River|Scratch 1|Scratch 2|Scratch 3|Scratch 4|Scratch 5|Scratch 6|Saw Cut|Storm|Scream|Seashore|Ship|Siren 1|Siren 2|Siren 3|Stadium|Starship|Thunder|Talk Show 1|Talk Show 2|Talk Show 3|Talk Show 4|Talk Show 5|Train|Uuh!|Vacuum Cleaner|Whistle 1|Whistle 2|Wind|Yeah! 1|Yeah! 2";

    /// <summary>True for families with catalog-backed stock tables. Unknown families return
    /// empty lists from <see cref="For"/>.</summary>
    public static bool HasList(string familyCode, string type) =>
        Groups(familyCode, type).Length > 0;

    /// <summary>Pad names for one group of a kind ("hit", "sequence", "factory").</summary>
    public static IReadOnlyList<string> For(string familyCode, string type, int group)
    {
        // A null familyCode or type does not throw here, because Groups turns nulls into empty
        // strings. Those match no Tables row, so the result is an empty array and every group
        // number falls outside the range check below. The first call for a given family and kind
        // parses the constant, and later calls reuse the cached arrays.
        var g = Groups(familyCode, type);
        // A negative or too-large group gives an empty list instead of throwing. For example,
        // For("pa4x", "Hit", 2) resolves to ("PA4X", "hit"), which is the third line of
        // Pa4xHitPads: 16 entries starting with "Baya 1". For("pa4x", "Hit", 10) is empty because
        // Pa4xHitPads has only groups 0 to 9.
        return (group >= 0 && group < g.Length) ? g[group] : System.Array.Empty<string>();
    }

    // Cached per family+type.
    private static readonly Dictionary<(string, string), string[][]> Parsed = new();
    /// <summary>
    /// Serves only as the monitor for Parsed. Dictionary does not support a writer running
    /// concurrently with other readers or writers, so every TryGetValue and every insert on Parsed
    /// happens inside lock (Gate). Code that adds another access path to Parsed has to take the
    /// same lock.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Turns a family and kind into the parsed groups, where each element of the outer array is one
    /// '\n'-separated line of the source constant and each inner array holds that line's
    /// '|'-separated entries. A pair that matches no table gives an empty outer array, and HasList
    /// and For both rely on that length to decide whether names exist.
    /// </summary>
    private static string[][] Groups(string familyCode, string type)
    {
        // Normalizes the pair before both the cache lookup and the table scan, so ("pa4x", "Hit")
        // and ("PA4X", "hit") share one cache entry and one parse. Invariant casing keeps the
        // result independent of the current culture; for example, a Turkish culture would not
        // change how "i" is cased here. A null family or kind becomes "", which matches no row.
        var key = ((familyCode ?? "").ToUpperInvariant(), (type ?? "").ToLowerInvariant());
        // The whole check, scan, parse and insert runs under the lock. Two threads asking for the
        // same uncached key therefore cannot both parse it and race on the insert. The second
        // thread waits and then takes the cache hit.
        lock (Gate)
        {
            // A cache hit returns the same array instances as the first call, so all callers of
            // one key share those arrays.
            if (Parsed.TryGetValue(key, out var hit)) return hit;
            // Stays null when no Tables row matches. The next step then produces an empty result
            // instead of parsing anything.
            string? list = null;
            // Linear scan with exact, case-sensitive string equality against the already
            // normalized key. The first matching row wins, so a duplicate family and kind pair
            // added further down Tables would never be reached.
            foreach (var (fam, t, l) in Tables)
                if (fam == key.Item1 && t == key.Item2) { list = l; break; }
            // Split keeps empty pieces and does not trim spaces. A trailing '\n' in a constant
            // would therefore add an empty final group, and a doubled '|' would insert an empty
            // entry that shifts every later index in that group by one. Spaces inside an entry, as
            // in "Aah !", stay part of the name.
            var parsed = list == null ? System.Array.Empty<string[]>()
                : System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(list.Split('\n'), line => line.Split('|')));
            // Misses are cached as empty arrays as well, so a repeated request for an unknown
            // family skips the table scan. Keys differ by family even when the text is shared:
            // "PA300" and "PA800" hit pads are parsed separately and cached as two distinct arrays
            // with equal contents.
            Parsed[key] = parsed;
            // The return happens inside the lock, but the array leaves it. Only the dictionary
            // itself is protected by the lock, not what callers do with the returned arrays.
            return parsed;
        }
    }

    /// <summary>
    /// Family codes here must be written in upper case and kinds in lower case, because Groups only
    /// compares against the normalized key; a row spelled "Pa800" or "Hit" could never match. PA300
    /// and PA600 reuse the PA800 lists, and PA700 and PA1000 reuse the PA4X lists. Adding a family
    /// with its own names needs both a new constant and new rows here.
    /// </summary>
    private static readonly (string Family, string Type, string List)[] Tables =
    {
        ("PA800", "hit",      Pa800HitPads),
        ("PA800", "sequence", Pa800SequencePads),
        ("PA300", "hit",      Pa800HitPads),
        ("PA300", "sequence", Pa800SequencePads),
        ("PA600", "hit",      Pa800HitPads),
        ("PA600", "sequence", Pa800SequencePads),
        ("PA4X",  "hit",      Pa4xHitPads),
        ("PA4X",  "sequence", Pa4xSequencePads),
        ("PA700", "hit",      Pa4xHitPads),
        ("PA700", "sequence", Pa4xSequencePads),
        ("PA1000","hit",      Pa4xHitPads),
        ("PA1000","sequence", Pa4xSequencePads),
        ("PA5X",  "factory",  Pa5xFactoryPads),
    };
}
