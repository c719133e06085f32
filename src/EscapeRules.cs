/*
 * Maps each creature index to one HideRule and derives from that rule the detection test, how long
 * a target is remembered, aggression decay and a player-facing hint. Indices not listed fall back
 * to Cover.
 */
namespace AfterHours;
internal static class EscapeRules
{
 internal static HideRule Rule(int i)=>i switch{0 or 6 or 10 or 31=>HideRule.EmptyHands,13 or 35=>HideRule.Quiet,4 or 22 or 33=>HideRule.Still,23=>HideRule.Dark,3 or 15 or 16 or 25=>HideRule.Crouch,5 or 21 or 26=>HideRule.Separate,8 or 20 or 28 or 41=>HideRule.FaceIt,29=>HideRule.Walk,_=>HideRule.Cover};
 /// <summary>
 /// Anything within 2.4 units is detected whatever the rule; beyond that only the rule's condition
 /// counts, and Cover always detects, so only breaking sight helps.
 /// </summary>
 internal static bool Detects(int i,float distance,float speed,bool talking,bool flashlight,bool carrying,bool crouching,float gaze,int nearby)
 {if(distance<=2.4f)return true;return Rule(i) switch{HideRule.EmptyHands=>carrying,HideRule.Quiet=>talking||speed>1.35f,HideRule.Still=>speed>.18f,HideRule.Dark=>flashlight,HideRule.Crouch=>!crouching,HideRule.Separate=>nearby>1,HideRule.FaceIt=>gaze<.72f,HideRule.Walk=>speed>2.2f,_=>true};
 }
 /// <summary>
 /// Cover memory varies with index; for example, index 1 gives 2.2+1*.55=2.75.
 /// </summary>
 internal static float Memory(int i)=>Rule(i) switch{HideRule.Still=>.65f,HideRule.EmptyHands or HideRule.Dark=>.8f,HideRule.Quiet or HideRule.Walk=>.95f,HideRule.Crouch=>1.1f,HideRule.FaceIt=>1.2f,HideRule.Separate=>1.4f,_=>2.2f+i%4*.55f};
 internal static float AggressionDecay(int i)=>Rule(i)==HideRule.EmptyHands?.8f:2.6f;
 internal static string Label(int i)=>Rule(i) switch{HideRule.EmptyHands=>"drop carried valuables",HideRule.Quiet=>"be quiet and move slowly",HideRule.Still=>"stop moving",HideRule.Dark=>"turn off lights",HideRule.Crouch=>"crouch below its search posture",HideRule.Separate=>"split away from other players",HideRule.FaceIt=>"keep it in direct view while retreating",HideRule.Walk=>"stop sprinting",_=>"break sight and change rooms"};
}
