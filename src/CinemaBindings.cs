/*
 * Registers the plugin's keyboard shortcuts as BepInEx config entries in one list, rebinds them
 * interactively, and fires the extra actions. The constructor fills Items in display order. Begin
 * picks a capture target. CaptureTick then reads Unity's per-frame key state and funnels a press
 * into Assign, which rejects unbinding the menu key, Esc/F5, mouse buttons, modifier-only keys for
 * non-wheel actions, and duplicates, then saves. Two shortcuts count as equal when their main keys
 * match and the OR of CinemaShortcuts.Group over their modifiers matches. Hotkeys polls the
 * actions owned here and forwards them to lenses, lights and portrait state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
namespace WhiteKnuckle.Cinema {
internal sealed class CinemaBindings {
 private readonly CinemaPlugin p;
 /// <summary>
 /// Entries created and owned by this class rather than the plugin; Hotkeys reads their current
 /// values.
 /// </summary>
 internal readonly ConfigEntry<KeyboardShortcut> PortraitKey, HideLeftKey, HideRightKey, PlaceLightKey, ZoomKey, ZoomWheelKey, ZoomResetKey, SmoothLookKey;
 /// <summary>
 /// wheelCandidate holds a modifier-only chord for a wheel binding until every modifier is
 /// released; wheelCandidateCount is how many modifiers it held.
 /// </summary>
 internal CinemaBinding Capturing{get;private set;} private KeyboardShortcut? wheelCandidate; private int wheelCandidateCount;
 /// <summary>
 /// Every KeyCode value, cached once so CaptureTick can scan all keys each frame.
 /// </summary>
 internal readonly List<CinemaBinding> Items=new List<CinemaBinding>(); private static readonly KeyCode[] keys=(KeyCode[])Enum.GetValues(typeof(KeyCode));
 internal CinemaBindings(CinemaPlugin plugin){
  p=plugin;
  // The menu action is the only one added with required set, so Assign refuses to unbind it.
  Add("menu",Loc.Text("Открыть / закрыть меню","Open / close menu"),p.MenuKey,new KeyboardShortcut(KeyCode.F11),true);
  Add("freecam",Loc.Text("Игрок / фрикам","Player / freecam"),p.FreecamKey,new KeyboardShortcut(KeyCode.F3));
  Add("point",Loc.Text("Добавить точку камеры","Add camera point"),p.RoutePointKey,new KeyboardShortcut(KeyCode.F4));
  Add("path",Loc.Text("Запустить / остановить маршрут","Start / stop path"),p.RoutePlayKey,new KeyboardShortcut(KeyCode.F3,KeyCode.LeftShift));
  Add("center",Loc.Text("Выбрать центр облёта","Pick orbit center"),p.OrbitCenterKey,new KeyboardShortcut(KeyCode.F4,KeyCode.LeftShift));
  Add("orbit",Loc.Text("Запустить / остановить облёт","Start / stop orbit"),p.OrbitPlayKey,new KeyboardShortcut(KeyCode.F3,KeyCode.LeftControl));
  PortraitKey=Extra("PortraitMode",Loc.Text("Вертикальный режим игрока","Player portrait mode"));
  HideLeftKey=Extra("HideLeftHand",Loc.Text("Скрыть / показать левую руку","Hide / show left hand"));
  HideRightKey=Extra("HideRightHand",Loc.Text("Скрыть / показать правую руку","Hide / show right hand"));
  PlaceLightKey=Extra("PlaceLight",Loc.Text("Поставить источник света здесь","Place a light here"));
  // Checks the saved value against the bindings added before it (Conflict skips this item itself)
  // and clears it to None on a clash.
  ZoomKey=p.Config.Bind("Controls","ZoomPlay",new KeyboardShortcut(KeyCode.F4,KeyCode.LeftControl),Loc.Text("Запустить / остановить зум текущего вида","Start / stop zoom for the active view").Bilingual);Add("ZoomPlay",Loc.Text("Запустить / остановить зум текущего вида","Start / stop zoom for the active view"),ZoomKey,new KeyboardShortcut(KeyCode.F4,KeyCode.LeftControl));if(Conflict(Items[Items.Count-1],ZoomKey.Value)!=null)ZoomKey.Value=new KeyboardShortcut(KeyCode.None);
  // Flagged as the wheel binding, whose main key may be a bare modifier such as Left Alt.
  ZoomWheelKey=p.Config.Bind("Controls","ZoomWheelHold",new KeyboardShortcut(KeyCode.LeftAlt),Loc.Text("Зум колёсиком: удерживать клавишу","Wheel zoom: hold key").Bilingual);Add("ZoomWheelHold",Loc.Text("Зум колёсиком: удерживать клавишу","Wheel zoom: hold key"),ZoomWheelKey,new KeyboardShortcut(KeyCode.LeftAlt),false,true);if(Conflict(Items[Items.Count-1],ZoomWheelKey.Value)!=null)ZoomWheelKey.Value=new KeyboardShortcut(KeyCode.None);
  ZoomResetKey=DefaultAction("ZoomReset",Loc.Text("Сбросить зум текущего вида до ×1","Reset active view zoom to ×1"),new KeyboardShortcut(KeyCode.F2));
  SmoothLookKey=DefaultAction("SmoothLookToggle",Loc.Text("Включить / выключить плавный поворот","Toggle smooth turning"),new KeyboardShortcut(KeyCode.F2,KeyCode.LeftShift));
 }
 /// <summary>
 /// Binds an action with a real default and applies the same clear-on-conflict check as ZoomPlay.
 /// </summary>
 private ConfigEntry<KeyboardShortcut> DefaultAction(string id,LocalizedText name,KeyboardShortcut standard){
  var entry=p.Config.Bind("Controls",id,standard,name.Bilingual);Add(id,name,entry,standard);
  if(Conflict(Items[Items.Count-1],entry.Value)!=null)entry.Value=new KeyboardShortcut(KeyCode.None);return entry;
 }
 /// <summary>
 /// Defaults to None and does no conflict check.
 /// </summary>
 private ConfigEntry<KeyboardShortcut> Extra(string id,LocalizedText name){var entry=p.Config.Bind("Controls",id,new KeyboardShortcut(KeyCode.None),name.Bilingual);Add(id,name,entry,new KeyboardShortcut(KeyCode.None));return entry;}
 private void Add(string id,LocalizedText name,ConfigEntry<KeyboardShortcut> entry,KeyboardShortcut standard,bool required=false,bool wheel=false){Items.Add(new CinemaBinding(id,name,entry,standard,required,wheel));}
 /// <summary>
 /// Ignores bindings not in Items; resets any half-built wheel chord so it cannot carry over from
 /// an earlier capture.
 /// </summary>
 internal void Begin(CinemaBinding target){if(target==null||!Items.Contains(target))return;Capturing=target;wheelCandidate=null;wheelCandidateCount=0;p.Status=target.Wheel?Loc.Text("Нажми клавишу или сочетание для зума колёсиком. Для одного Ctrl / Shift / Alt нажми и отпусти его. Esc — отмена, Backspace — убрать.","Press a key or chord for wheel zoom. To use Ctrl / Shift / Alt alone, press and release it. Esc cancels; Backspace unbinds."):Loc.Text("Нажми клавишу для «{0}». Ctrl / Shift / Alt поддерживаются. Esc — отмена, Backspace — убрать.","Press a key for {0}. Ctrl / Shift / Alt are supported. Esc cancels; Backspace unbinds.",target.Name);}
 /// <summary>
 /// Leaves the entry's value untouched; Begin resets wheelCandidateCount on the next capture.
 /// </summary>
 internal void Cancel(bool announce=false){Capturing=null;wheelCandidate=null;if(announce)p.Status=Loc.Text("Переназначение отменено. Прежняя клавиша сохранена.","Rebinding cancelled. The previous shortcut is retained.");}
 /// <summary>
 /// Modifier order does not matter, because the groups are ORed together.
 /// </summary>
 private static int Modifiers(KeyboardShortcut value){int group=0;foreach(KeyCode key in value.Modifiers)group|=CinemaShortcuts.Group(key);return group;}
 /// <summary>
 /// An unassigned main key is never equal to anything, so any number of actions can sit unassigned
 /// without conflicting.
 /// </summary>
 internal static bool Same(KeyboardShortcut a,KeyboardShortcut b){return a.MainKey!=KeyCode.None&&a.MainKey==b.MainKey&&Modifiers(a)==Modifiers(b);}
 internal CinemaBinding Conflict(CinemaBinding target,KeyboardShortcut value){foreach(CinemaBinding item in Items) if(item!=target&&Same(item.Entry.Value,value))return item;return null;}
 /// <summary>
 /// Checks run in order: unbinding a required key, reserved keys, unsuitable keys, conflicts. On
 /// failure Capturing stays set, so the next key press is tried again.
 /// </summary>
 internal bool Assign(CinemaBinding target,KeyboardShortcut value){
  if(target==null||!Items.Contains(target))return false;
  if(value.MainKey==KeyCode.None&&target.Required){p.Status=Loc.Text("Клавишу меню нельзя убрать. Назначь другую или нажми Esc.","The menu shortcut cannot be removed. Assign another key or press Esc.");return false;}
  if(value.MainKey==KeyCode.Escape||value.MainKey==KeyCode.F5){p.Status=Loc.Text("Esc оставлен для закрытия меню, F5 занят отладкой игры. Выбери другую клавишу.","Esc is reserved for closing menus; F5 opens native debugging. Choose another key.");return false;}
  // && binds tighter than ||, so mouse buttons are rejected for every binding, while a modifier as
  // main key is rejected only for non-wheel bindings.
  if(!target.Wheel&&CinemaShortcuts.Group(value.MainKey)!=0||value.MainKey>=KeyCode.Mouse0&&value.MainKey<=KeyCode.Mouse6){p.Status=Loc.Text("Выбери клавишу клавиатуры; модификатор можно добавить к ней.","Choose a keyboard key; you may add a modifier to it.");return false;}
  CinemaBinding conflict=Conflict(target,value);if(conflict!=null){p.Status=Loc.Text("Сочетание уже занято: «{0}». Выбери другое или сначала переназначь это действие.","Shortcut already used by {0}. Choose another or rebind that action first.",conflict.Name);return false;}
  target.Entry.Value=value;p.Config.Save();Capturing=null;wheelCandidate=null;p.Status=Loc.Text("{0}: {1}","{0}: {1}",target.Name,target.Wheel?DisplayWheel(value):Display(value));return true;
 }
 internal static string Display(KeyboardShortcut value){return value.MainKey==KeyCode.None?Loc.Text("Не назначено","Unassigned"):value.ToString();}
 internal static string DisplayWheel(KeyboardShortcut value){return value.MainKey!=KeyCode.None?Display(value)+(string)Loc.Text(" + колёсико"," + wheel"):Display(value);}
 internal void CaptureTick(){
  // Esc and Backspace are handled before the key scan, so neither can become a shortcut. Backspace
  // unbinds through Assign, which the menu key refuses.
  if(Capturing==null)return;if(!Application.isFocused){Cancel(true);return;}if(Input.GetKeyDown(KeyCode.Escape)){Cancel(true);return;}if(Input.GetKeyDown(KeyCode.Backspace)){Assign(Capturing,new KeyboardShortcut(KeyCode.None));return;}
  // Right-hand modifiers fold onto the left codes, and Command and Windows both become
  // LeftCommand, so mods is always ordered Ctrl, Shift, Alt, Command.
  List<KeyCode> mods=new List<KeyCode>(4);if(Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl))mods.Add(KeyCode.LeftControl);if(Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift))mods.Add(KeyCode.LeftShift);if(Input.GetKey(KeyCode.LeftAlt)||Input.GetKey(KeyCode.RightAlt))mods.Add(KeyCode.LeftAlt);if(Input.GetKey(KeyCode.LeftCommand)||Input.GetKey(KeyCode.RightCommand)||Input.GetKey(KeyCode.LeftWindows)||Input.GetKey(KeyCode.RightWindows))mods.Add(KeyCode.LeftCommand);
  // A modifier going down only marks combo. The first other non-mouse key going down is bound with
  // the modifiers held now; for example, holding Right Shift and pressing F6 gives F6 + LeftShift.
  bool combo=false;for(int i=0;i<keys.Length;i++){KeyCode key=keys[i];if(CinemaShortcuts.Group(key)!=0){if(Input.GetKeyDown(key))combo=true;continue;}if(key==KeyCode.None||key>=KeyCode.Mouse0&&key<=KeyCode.Mouse6)continue;if(Input.GetKeyDown(key)){wheelCandidate=null;Assign(Capturing,new KeyboardShortcut(key,mods.ToArray()));return;}}
  // For wheel bindings, each frame a modifier goes down records the held chord, with the first
  // modifier as main key, keeping the largest so far. Pressing Ctrl then Alt gives LeftControl +
  // LeftAlt. Once no modifier is held, the else branch assigns it.
  if(Capturing.Wheel&&mods.Count>0&&combo){KeyboardShortcut candidate=new KeyboardShortcut(mods[0],mods.GetRange(1,mods.Count-1).ToArray());if(!wheelCandidate.HasValue||mods.Count>=wheelCandidateCount){wheelCandidate=candidate;wheelCandidateCount=mods.Count;}}
  else if(Capturing.Wheel&&mods.Count==0&&wheelCandidate.HasValue){KeyboardShortcut candidate=wheelCandidate.Value;wheelCandidate=null;Assign(Capturing,candidate);return;}
 }
 /// <summary>
 /// Auto-save is paused so all entries are written and then saved once; finally restores the flag
 /// even if a write throws. Defaults are written without conflict checks.
 /// </summary>
 internal void Defaults(){Cancel();bool save=p.Config.SaveOnConfigSet;p.Config.SaveOnConfigSet=false;try{foreach(CinemaBinding item in Items)item.Entry.Value=item.Default;p.Config.Save();}finally{p.Config.SaveOnConfigSet=save;}p.Status=Loc.Text("Стандартные клавиши WKCinema восстановлены.","Default WKCinema shortcuts restored.");}
 /// <summary>
 /// Each check is independent, so several actions can fire in one frame; toggling portrait also
 /// sets BlockCameraFrame.
 /// </summary>
 internal void Hotkeys(){if(CinemaShortcuts.Pressed(ZoomResetKey.Value))p.Lenses.ResetActiveZoom();if(CinemaShortcuts.Pressed(SmoothLookKey.Value))p.Lenses.ToggleActiveSmoothing();if(CinemaShortcuts.Pressed(ZoomKey.Value))p.Lenses.ToggleZoom();if(CinemaShortcuts.Pressed(PlaceLightKey.Value))p.Lights.AddHere();if(CinemaShortcuts.Pressed(PortraitKey.Value)){p.Portrait.Enabled.Value=!p.Portrait.Enabled.Value;p.BlockCameraFrame=true;}if(CinemaShortcuts.Pressed(HideLeftKey.Value))p.Portrait.HideLeft.Value=!p.Portrait.HideLeft.Value;if(CinemaShortcuts.Pressed(HideRightKey.Value))p.Portrait.HideRight.Value=!p.Portrait.HideRight.Value;}
}
}
