/*
 * Adds an "After Hours" button to the settings menu that opens a popup with status text, a button
 * to clear voice clips, and a toggle plus a "How to survive" button for each roster creature. Each
 * "How to survive" button opens a second page with that creature's tier, health, damage, mechanic
 * and counter. Toggles write the enabled config only on the host; for everyone else, each
 * Selectable under the toggle is made non-interactive. All text is read once, when the page is
 * built.
 */
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace AfterHours;
internal static class Menus
{
 internal static void Initialize() => MenuAPI.AddElementToSettingsMenu(p=>MenuAPI.CreateREPOButton("After Hours",Open,p,new Vector2(420,100)));
 internal static void Open()
 {
  var page=MenuAPI.CreateREPOPopupPage("AFTER HOURS",REPOPopupPage.PresetSide.Right,false,true,1.5f);
  AddText(page,Plugin.Host?"HOST ROSTER  /  42 CREATURES + 16 LOOT":"HOST ROSTER  /  READ ONLY");
  AddText(page,"Everyone needs Beta 3 / 1.1.10 for synchronized attacks, physical cues and encounter behavior.");
  AddText(page,MimicVoiceBank.Status);
  AddText(page,"Mimics automatically reuse short game-voice clips. Memory only; cleared on leaving.");
  page.AddElementToScrollView(p=>MenuAPI.CreateREPOButton("Clear local voice clips",MimicVoiceBank.ClearAll,p).rectTransform);
  AddText(page,"Next floor: "+Plugin.Share.Value+"% custom / "+Assets.Roster.Count(d=>Plugin.IsEnabled(d.index))+" enabled.");
  AddText(page,Plugin.AllPeersReady?"Lobby versions confirmed.":"Lobby versions unconfirmed. The host's percentage still applies.");
  AddText(page,"Disabled creatures retire now. New spawns use the next floor's roster.");
  foreach(var d in Assets.Roster)
  {
   // Each lambda captures its own d, because a foreach variable is scoped per iteration. The label
   // auto-sizes between 9 and 18 points so long names fit.
   page.AddElementToScrollView(p=>{var t=MenuAPI.CreateREPOToggle(d.name+(d.meme?"  [MEME]":""),v=>{if(Plugin.Host)Plugin.Enabled[d.index].Value=v;},p,default,"ON","OFF",Plugin.IsEnabled(d.index));t.labelTMP.enableAutoSizing=true;t.labelTMP.fontSizeMin=9;t.labelTMP.fontSizeMax=18;if(!Plugin.Host)foreach(var s in t.GetComponentsInChildren<Selectable>())s.interactable=false;return t.rectTransform;});
   page.AddElementToScrollView(p=>MenuAPI.CreateREPOButton("How to survive",()=>Detail(d),p).rectTransform);
  }
  page.AddElement(p=>MenuAPI.CreateREPOButton("Back",()=>page.ClosePage(false),p));
  page.OpenPage(false);
 }
 /// <summary>
 /// Text longer than 65 characters gets a 52-unit height instead of 32, so an 80-character line has
 /// room to wrap onto two lines.
 /// </summary>
 static void AddText(REPOPopupPage page,string text) => page.AddElementToScrollView(p=>{var label=MenuAPI.CreateREPOLabel(text,p);label.labelTMP.fontSize=15;label.rectTransform.sizeDelta=new Vector2(390,text.Length>65?52:32);label.labelTMP.enableWordWrapping=true;return label.rectTransform;});
 static void Detail(CreatureDef d)
 {
  var page=MenuAPI.CreateREPOPopupPage(d.name,REPOPopupPage.PresetSide.Right,false,true,3);
  AddText(page,"THREAT "+d.tier+"   /   "+d.health+" HP   /   "+d.damage+" DAMAGE");
  foreach(var text in new[]{d.mechanic,d.counter}) page.AddElementToScrollView(p=>{var label=MenuAPI.CreateREPOLabel(text,p);label.labelTMP.fontSize=16;label.labelTMP.enableWordWrapping=true;label.rectTransform.sizeDelta=new Vector2(370,100);return label.rectTransform;});
  page.AddElement(p=>MenuAPI.CreateREPOButton("Back",()=>page.ClosePage(false),p));
  page.OpenPage(true);
 }
}
