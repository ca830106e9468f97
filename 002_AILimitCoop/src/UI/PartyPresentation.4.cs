/*
 * Draws the co-op party interface through an IPartyCanvas, using only its Fill, Line, Text and
 * TextWidth calls: the companion HUD, the menu frame, the roster grid, the moderation and rules
 * panels, the bars and names shown over allies' heads, and the chat feed and input. Shared
 * constants tie layout and sizing together; for example, HudHeight and Hud both switch to dense
 * rows above seven members. Some state persists between calls: the member-count label cache, the
 * HUD footer cache, and the wrap results that WrapChat stores on each ChatLine. ChatFeed therefore
 * wraps every line before measuring it. PlaceAllyBar computes the geometry that AllyBar and
 * AllyName then draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace AILimitCoop.UI;
public static class PartyPresentation
{
 /// <summary>
 /// Builds the zero-padded labels "00" through "32" once, using the invariant culture. The HUD
 /// header looks them up instead of formatting a number every frame.
 /// </summary>
 static string[] CountLabels()
 {
  var labels = new string[33];
  for (var i = 0; i < labels.Length; i++) labels[i] = i.ToString("00", CultureInfo.InvariantCulture);
  return labels;
 }
 static readonly string[] Counts = CountLabels();
 /// <summary>
 /// CardHeight and CardGap also set the HUD's per-member slot of 96 and its header-and-footer
 /// allowance of 90 in HudHeight.
 /// </summary>
 public const float HudWidth = 292f, CardHeight = 90, CardGap = 6;
 public const float MenuWidth = 860, MenuHeight = 682;
 /// <summary>
 /// These match the 8 cards per Roster page and the 6 rows per Moderation page used in that code.
 /// </summary>
 public const int RosterPageSize = 8, ModerationPageSize = 6;
 /// <summary>
 /// Row size used when the HUD holds more than seven members. A pitch of 46 + 4 gives the 50 per
 /// member in HudHeight.
 /// </summary>
 const float DenseRowHeight = 46, DenseRowGap = 4;
 const int ChatTextSize = 12;
 const float ChatNameGap = 8, ChatPadding = 12, ChatRowGap = 4;
 /// <summary>
 /// Lazily filled cache of member-count labels for counts 0 to 16. Other counts are formatted on
 /// every call.
 /// </summary>
 readonly static string[] _memberCounts = new string[17];
 /// <summary>
 /// The uint cast turns a negative n into a huge value, so negatives take the uncached branch along
 /// with counts above 16.
 /// </summary>
 static string MemberCount(int n) => (uint)n >= (uint)_memberCounts.Length
  ? MemberCountText(n)
  : _memberCounts[n] ??= MemberCountText(n);
 /// <summary>
 /// Example: 1 gives "01 MEMBER" and 3 gives "03 MEMBERS".
 /// </summary>
 static string MemberCountText(int n) => n.ToString("00") + (n == 1 ? " MEMBER" : " MEMBERS");
 /// <summary>
 /// Caches the HUD footer text, keyed by the last menuKey seen.
 /// </summary>
 static string? _footerKey, _footer;

 /// <summary>
 /// Returns a display-safe name. Null or whitespace becomes "Player". Already-clean input comes
 /// back as the same string. Anything else is trimmed and walked by text elements, so combined
 /// characters stay whole. Elements starting with a control character are dropped, and the result
 /// is cut after maxElements with an ellipsis. Example with maxElements 3: "abcdef" becomes "abc…".
 /// </summary>
 public static string Clean(string? value, int maxElements = 48)
 {
  if (string.IsNullOrWhiteSpace(value)) return "Player";
  if (IsClean(value, maxElements)) return value;
  var sb = new StringBuilder();
  var e = StringInfo.GetTextElementEnumerator(value.Trim());
  int n = 0;
  while (e.MoveNext())
  {
   var g = e.GetTextElement();
   if (char.IsControl(g[0])) continue;
   // The post-increment compares before counting, so elements 0 through maxElements-1 are kept.
   // The next element is replaced by '…'.
   if (n++ == maxElements) { sb.Append('…'); break; }
   sb.Append(g);
  }
  // If every element was a control character, the name falls back to "Player".
  return sb.Length > 0 ? sb.ToString() : "Player";
 }
 /// <summary>
 /// Measures length in chars, while Clean's loop counts text elements. A long string of few
 /// elements therefore takes the slow path but can still come back whole. The caller has already
 /// rejected empty input, so value[0] is in range.
 /// </summary>
 static bool IsClean(string value, int maxElements)
 {
  if (value.Length > maxElements || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1])) return false;
  foreach (var c in value) if (char.IsControl(c)) return false;
  return true;
 }

 /// <summary>
 /// Returns 0 when either value is NaN or infinite, or when max is not positive. Otherwise the
 /// ratio is clamped to 0..1: 30/120 gives 0.25 and 150/100 gives 1.
 /// </summary>
 public static float Fraction(float hp, float max) =>
  float.IsFinite(hp) && float.IsFinite(max) && max > 0 ? Math.Clamp(hp / max, 0, 1) : 0;
 /// <summary>
 /// Max(1, peers) keeps one slot for the "Awaiting companions" placeholder. Examples: 0 peers gives
 /// 90 + 96 = 186, 3 give 90 + 288 = 378, 8 give 90 + 400 = 490.
 /// </summary>
 public static float HudHeight(int peers) => CardHeight + Math.Max(1, peers) * (peers > 7 ? 50 : 96);
 /// <summary>
 /// Scales with screen height, clamped to 0.8 to 3 at 1080 rows, then multiplied by the user size.
 /// The result is capped so the HUD plus AllyBarFarWidth fits vertically and 335 units fit across.
 /// Example at 1920x1080, size 1, 2 peers: min(1, 1080/326 = 3.31, 1920/335 = 5.73) = 1.
 /// </summary>
 public static float HudScale(float width, float height, float size, int peers)
 {
  float headline = Math.Clamp(height / 1080f, 0.8f, 3f);
  return MathF.Min(headline * size, MathF.Min(height / (HudHeight(peers) + AllyBarFarWidth), width / 335f));
 }
 /// <summary>
 /// Draws a black shadow offset by (3, 4) at 35% of the opacity, then the dark body, the 1px border
 /// and L-shaped corner ticks. All parts share the same opacity.
 /// </summary>
 public static void Panel(IPartyCanvas c, float x, float y, float w, float h, float opacity = 1)
 {
  c.Fill(x + 3, y + 4, w, h, 0, 0.35f * opacity); c.Fill(x, y, w, h, 0x101112, opacity);
  void Frame(float px,float py,float pw,float ph,uint color)
  {
   c.Fill(px,py,pw,1,color,opacity);   c.Fill(px,py+ph-1,pw,1,color,opacity);
   c.Fill(px,py,1,ph,color,opacity);   c.Fill(px+pw-1,py,1,ph,color,opacity);
  }
  Frame(x,y,w,h,0x454643);
  // corner landmarks
  for (int cx = 0; cx < 2; cx++) for (int cy = 0; cy < 2; cy++) c.Fill(cx == 0 ? x + 4 : x + w - 22, cy == 0 ? y + 4 : y + h - 5, 18, 1, 0x77786f, opacity);
  c.Fill(x + 4, y + 4, 1, 14, 0x77786f, opacity);
  c.Fill(x + w - 5, y + 4, 1, 14, 0x77786f, opacity);
  c.Fill(x + 4, y + h - 18, 1, 14, 0x77786f, opacity);
  c.Fill(x + w - 5, y + h - 18, 1, 14, 0x77786f, opacity);
 }
 /// <summary>
 /// The four 1px edges lie inside the rectangle, so the frame never grows past w by h.
 /// </summary>
 public static void Frame(IPartyCanvas c, float x, float y, float w, float h, uint color, float opacity = 1)
 {
  c.Fill(x, y, w, 1, color, opacity);
  c.Fill(x, y + h - 1, w, 1, color, opacity);
  c.Fill(x, y, 1, h, color, opacity);
  c.Fill(x + w - 1, y, 1, h, color, opacity);
 }
 /// <summary>
 /// Connects the four points at radius pixels above, right of, below and left of the center.
 /// </summary>
 public static void Diamond(IPartyCanvas c, float x, float y, int radius, uint color, float opacity = 1)
 {
  c.Line(x, y - radius, x + radius, y, color, opacity);
  c.Line(x + radius, y, x, y + radius, color, opacity);
  c.Line(x, y + radius, x - radius, y, color, opacity);
  c.Line(x - radius, y, x, y - radius, color, opacity);
 }
 /// <summary>
 /// Splits a 1px line into two halves with a 20px gap, and a gold diamond in the gap. For w = 812
 /// each half is 396 wide.
 /// </summary>
 public static void Rule(IPartyCanvas c, float x, float y, float w)
 {
  c.Fill(x, y, w / 2 - 10, 1, 0x454643);
  c.Fill(x + w / 2 + 10, y, w / 2 - 10, 1, 0x454643);
  Diamond(c, x + w / 2, y, 4, 0xbba579);
 }
 /// <summary>
 /// Fixed 860 by 682 layout with positions relative to (x, y). The status line reads "Session
 /// active", otherwise one of two prompts depending on inWorld. The error line appears below the
 /// footer only when it is non-empty.
 /// </summary>
 public static void MenuFrame(IPartyCanvas c, float x, float y, string connection, bool active, string footer, string? error, bool inWorld = false)
 {
  Panel(c, x, y, MenuWidth, MenuHeight);
  c.Text(x + 28, y + 16, 350, 18, "A I  L I M I T   /   M U L T I P L A Y E R", 9, 0xbba579);
  c.Text(x + 27, y + 37, 460, 44, "CO-OP", 34, 0xe8e4d9, false, false, true);
  c.Text(x + 535, y + 25, 217, 22, connection, 11, active ? 0xc9ccc4 : 0xaaa99f, true, true);
  c.Text(x + 535, y + 50, 217, 22, active ? "Session active" : inWorld ? "Host or join a session." : "Load a save to play together.", 11, 0xaaa99f, false, true);
  Rule(c, x + 24, y + 92, 812);
  Rule(c, x + 24, y + 561, 812);
  c.Text(x + 24, y + 626, 812, 20, footer, 10, 0xaaa99f);
  if (!string.IsNullOrEmpty(error)) c.Text(x + 24, y + 649, 812, 20, error!, 10, 0xd58a7b);
 }
 public static void ButtonSurface(IPartyCanvas c, float x, float y, float w, float h, string label, bool primary = false, bool enabled = true, bool hover = false)
 {
  // Precedence reads as primary || (enabled && hover): primary buttons always get the gold border,
  // other buttons only while enabled and hovered.
  uint border = primary || enabled && hover ? 0xbba579U : 0x454643U;
  float a = enabled ? 1f : primary ? 0.7f : 0.5f;
  c.Fill(x, y, w, h, hover ? 0x36352fU : primary ? 0x2c2923U : 0x252627U, enabled ? 1f : primary ? 0.75f : 0.4f);
  c.Fill(x, y, w, 1, border, a); c.Fill(x, y + h - 1, w, 1, border, a);
  // Label size and inset depend on width. Under 40 (the 32px page arrows) the label uses size 16
  // with inset 9. At 100 or more it uses size 13, and primary buttons gain a diamond and inset 25.
  // Otherwise it uses size 11 with inset 12.
  float inset = w < 40 ? 9 : 12;
  if (primary && w >= 100) { Diamond(c, x + 12, y + h / 2, 3, 0xbba579, enabled ? 1 : 0.7f); inset = 25; }
  uint tc = enabled ? primary || hover ? 0xe8e4d9U : 0xaaa99fU : primary ? 0xaaa99fU : 0x666860U;
  c.Text(x + inset, y + 1, w - inset - 8, h - 2, label, w < 40 ? 16 : w >= 100 ? 13 : 11, tc, false, false, w >= 40);
 }
 /// <summary>
 /// Draws a member card of height CardHeight: an accent diamond holding the initial, name, role
 /// tag, detail line, health bar with trail, an optional sync line, status and health text.
 /// </summary>
 public static void Card(IPartyCanvas c, float x, float y, float w, PartyMemberView m, float opacity = 1)
 {
  c.Fill(x, y, w, CardHeight, 0x191a1b, opacity);
  c.Fill(x, y, w, 1, 0x454643, opacity); c.Fill(x, y + CardHeight - 1, w, 1, 0x454643, opacity);
  Diamond(c, x + 26, y + 27, 16, m.Accent, opacity * .7f); c.Text(x + 20, y + 15, 19, 24, m.Initial, 17, m.Accent, false, false, true);
  // Roles longer than four characters get a 72-wide tag instead of 45. The name column shrinks to
  // match.
  float tag = m.Role.Length > 4 ? 72 : 45;
  c.Text(x + 50, y + 10, w - tag - 74, 23, m.Name, 16, 0xe8e4d9, false, false, true); c.Text(x + w - tag - ChatPadding, y + 13, tag, 16, m.Role, 9, m.Accent, true, true);
  c.Text(x + 50, y + 34, w - 62, 16, m.Detail, 10, 0xaaa99f);
  float barX = x + ChatPadding, barY = y + 58, barW = w - 24;
  Frame(c, barX-1, barY-2, barW+2, 8, 0x77786f, opacity*.7f);
  c.Fill(barX, barY, barW, 4, 0x30312f, opacity);
  if (m.HealthKnown)
  {
   var hp = Math.Clamp(m.Health, 0, 1);
   // The trail is clamped between hp and 1, so it never draws shorter than current health and
   // shows lost health behind the fill.
   c.Fill(barX, barY, barW * Math.Clamp(m.Trail, hp, 1), 4, 0x7a6657, 1);
   // At 25% health or less the fill turns red-toned. DenseRow and AllyBar use the same threshold.
   uint fill = hp <= 0.25f ? 0xd58a7b : 0xc9ccc4;
   c.Fill(barX, barY, barW * hp, 4, fill, 1);
   c.Fill(barX, barY, barW * hp, 1, 0xe8e4d9, .6f);
   // sync rides its own 2px line under the health bar
   if (m.Sync >= 0 && float.IsFinite(m.Sync))
   {
    c.Fill(barX, barY + 5, barW, 2, 0x30312f, opacity);
    c.Fill(barX, barY + 5, barW * Math.Clamp(m.Sync, 0, 1), 2, 0x7fa7c9, opacity);
   }
  }
  c.Text(x + ChatPadding, y + 68, w * .58f, 15, m.Status, 9, m.StatusColor, true);
  c.Text(x + w * .57f, y + 67, w * .43f - ChatPadding, 16, m.HealthText, 10, 0xaaa99f, false, true);
 }
 /// <summary>
 /// Draws the HUD panel, sized by HudHeight, with a count header and connection line. It then shows
 /// member cards, or dense rows when there are more than seven. An empty list gets a placeholder.
 /// The footer follows the last slot.
 /// </summary>
 public static void Hud(IPartyCanvas c, float x, float y, IReadOnlyList<PartyMemberView> members, string connection, string menuKey, float opacity = .9f)
 {
  Panel(c, x, y, HudWidth, HudHeight(members.Count), opacity);
  c.Text(x + 14, y + ChatPadding, 180f, 23f, "COMPANIONS", 16, 0xe8e4d9, false, false, true);
  // Shows one more than the list count. With 2 members it reads Counts[3] = "03". From 32 members
  // up, the label is formatted directly.
  c.Text(x + HudWidth - 70, y + ChatPadding, 56, 23, (members.Count + 1) < Counts.Length ? Counts[members.Count + 1] : (members.Count + 1).ToString("00"), 18, 0xbba579, false, true, true);
  c.Text(x + 14, y + 37, 264, 17, connection, 10, 0xaaa99f);
  float cy = y + 66;
  // Uses the same more-than-seven threshold and pitches (50 or 96) as HudHeight, so the rows fill
  // the panel exactly.
  for (int i = 0; i < members.Count; i++) { if (members.Count > 7) DenseRow(c, x + 8, cy, 276, members[i], opacity); else Card(c, x + 8, cy, 276, members[i], opacity); cy += members.Count > 7 ? DenseRowHeight + DenseRowGap : CardHeight + CardGap; }
  if (members.Count == 0) { c.Fill(x + 8, cy, 276, CardHeight, 0x191a1b, opacity); c.Text(x + 22, cy + 20, 248, 22, "Awaiting companions", 16, 0xe8e4d9, false, false, true); c.Text(x + 22, cy + 48, 248, 18, "Open the party menu to invite friends.", 10, 0xaaa99f); cy += CardHeight + CardGap; }
  // Rebuilds the footer string only when menuKey changes, so repeated frames reuse one string.
  if (menuKey != _footerKey) { _footerKey = menuKey; _footer = menuKey + "  /  PARTY MENU"; }
  c.Text(x + 14, cy + 2, 264, 17, _footer!, 9, 0xaaa99f);
 }
 /// <summary>
 /// Compact 46px row with name, role, a 3px health bar, status and health text. It has no trail or
 /// sync line.
 /// </summary>
 static void DenseRow(IPartyCanvas c, float x, float y, float w, PartyMemberView member, float opacity)
 {
  c.Fill(x, y, w, DenseRowHeight, 0x191a1b, opacity); c.Fill(x, y + DenseRowHeight - 1, w, 1, 0x454643, opacity);
  c.Text(x + ChatPadding, y + 2, w - 70, 20, member.Name, ChatTextSize, 0xe8e4d9, true);
  c.Text(x + w - 54, y + 4, 42, 16, member.Role, 9, member.Accent, true, true);
  c.Fill(x + ChatPadding, y + 23, w - 24, 3, 0x454643, opacity);
  if (member.HealthKnown) c.Fill(x + ChatPadding, y + 23, (w - 24) * Math.Clamp(member.Health, 0, 1), 3, member.Health <= .25f ? 0xd58a7b : 0xc9ccc4, 1);
  c.Text(x + ChatPadding, y + 29, w * .57f - ChatPadding, 14, member.Status, 9, member.StatusColor, true);
  c.Text(x + w * .57f, y + 28, w * .43f - ChatPadding, 16, member.HealthText, 10, 0xaaa99f, false, true);
 }

 public const float AllyBarNearWidth = 76;
 public const float AllyBarFarWidth = 44;
 public const float AllyBarHeight = 4;
 public const float AllyBarOpacity = .9f;
 public const float AllyNameWidth = 180, AllyNameHeight = 16;
 /// Places a bar above a party member's head from their screen position, or
 /// returns false when they should not be marked (behind the camera, or off
 /// the view). Pure, so the geometry is testable without the engine.
 public static bool PlaceAllyBar(float viewportX, float viewportY, float depth, float distance, float maxDistance,
 float screenWidth, float screenHeight, float scale,
 out float centerX, out float bottomY, out float width, out float opacity, out float nameOpacity)
 {
  // Outputs are zeroed first, so a false return leaves all of them at 0.
  centerX = bottomY = width = opacity = nameOpacity = 0;
  // The negated comparisons also reject NaN. Depth must exceed 0.1, scale and maxDistance must be
  // positive, and anything at or beyond maxDistance is dropped.
  if (!(depth > .1f) || !(scale > 0) || !(maxDistance > 0)
   || !float.IsFinite(viewportX) || !float.IsFinite(viewportY) || !float.IsFinite(distance) || distance >= maxDistance) return false;
  // Width narrows linearly from 76 at distance 6 or less to 44 at 36 or more. At distance 21: (21
  // - 6) / 30 = 0.5, giving 76 - 32 × 0.5 = 60.
  width = AllyBarNearWidth - (AllyBarNearWidth - AllyBarFarWidth) * Math.Clamp((distance - 6) / 30, 0, 1);
  float fadeStart = maxDistance * .7f;
  // Fades over the last 30% of range. With maxDistance 50 the fade starts at 35, so distance 42.5
  // gives 0.9 × (1 - 0.5) = 0.45.
  opacity = AllyBarOpacity * (1 - Math.Clamp((distance - fadeStart) / (maxDistance - fadeStart), 0, 1));
  // The name fades sooner, between 45% and 60% of range. With maxDistance 50 it is full at 22.5
  // and gone from 30.
  nameOpacity = opacity * (1 - Math.Clamp((distance - maxDistance * .45f) / (maxDistance * .15f), 0, 1));
  // Converts to unscaled canvas units. Viewport coordinates run from 0 to 1 with y pointing up, so
  // y is flipped.
  float w = screenWidth / scale, h = screenHeight / scale;
  centerX = viewportX * w;
  bottomY = (1 - viewportY) * h;
  // The bar and its 1px border must lie fully on screen. Example at width 1920 and scale 1:
  // viewportX 0.01 gives centerX 19.2, and 19.2 - 38 - 1 < 0 rejects a 76-wide bar.
  return opacity >= .02f && centerX - width / 2 - 1 >= 0 && centerX + width / 2 + 1 <= w
   && bottomY - AllyBarHeight - 1 >= 0 && bottomY + 1 <= h;
 }
 public static void AllyBar(IPartyCanvas c, float centerX, float bottomY, float width, float health,
 float trail, float opacity, bool hostile = false, float sync = -1)
 {
  // A non-finite health draws nothing. A non-finite trail falls back to health, and a finite one
  // is clamped between health and 1.
  if (!float.IsFinite(health)) return;
  health = Math.Clamp(health, 0, 1);
  trail = float.IsFinite(trail) ? Math.Clamp(trail, health, 1) : health;
  float x = centerX - width / 2, y = bottomY - AllyBarHeight;
  c.Fill(x - 1, y - 1, width + 2, AllyBarHeight + 2, 0, .55f * opacity);
  c.Fill(x, y, width, AllyBarHeight, 0x30312f, .8f * opacity);
  c.Fill(x, y, width * trail, AllyBarHeight, 0x7a6657, opacity);
  // Hostile bars always use the red tone, whatever the health.
  c.Fill(x, y, width * health, AllyBarHeight, hostile || health <= .25f ? 0xd58a7b : 0xc9ccc4, opacity);
  c.Fill(x, y, width * health, 1, 0xe8e4d9, .5f * opacity);
  // A negative or non-finite sync hides the strip. Otherwise a 3px dark backing sits under the bar
  // with a 1px fill inside it.
  if (sync >= 0 && float.IsFinite(sync))
  {
   const float syncHeight = 2;
   c.Fill(x - 1, y + AllyBarHeight + 1, width + 2, syncHeight + 1, 0, .5f * opacity);
   c.Fill(x, y + AllyBarHeight + 2, width * Math.Clamp(sync, 0, 1), syncHeight - 1, 0x7fa7c9, opacity);
  }
 }
 /// Name chip above the health bar, the way a player tag reads on a nameplate.
 public static void AllyName(IPartyCanvas c, float centerX, float bottomY, float viewWidth, string? name,
 float opacity, bool hostile = false)
 {
  // The chip sits 3px above the top of the bar.
  float y = bottomY - AllyBarHeight - 3 - AllyNameHeight;
  // Skips names that are nearly invisible, empty, would cross the top edge, or are wider than the
  // view.
  if (opacity < .02f || string.IsNullOrEmpty(name) || y < 0 || viewWidth < AllyNameWidth + 1) return;
  // Centred on the bar, but pushed back inside the view near either edge.
  float x = Math.Clamp(centerX - AllyNameWidth / 2, 0, viewWidth - AllyNameWidth - 1);
  // A black copy offset by 1px at 70% opacity is drawn first as a shadow.
  c.Text(x + 1, y + 1, AllyNameWidth, AllyNameHeight, name!, ChatTextSize, 0, false, false, true, .7f * opacity, true);
  c.Text(x, y, AllyNameWidth, AllyNameHeight, name!, ChatTextSize, hostile ? 0xd58a7b : 0xe8e4d9, false, false, true, opacity, true);
 }
 public const float ChatWidth = 470, ChatLineHeight = 18;
 /// <summary>
 /// Wraps every line first, because RowHeight depends on the cached Second. Lines stack so the last
 /// one ends at bottom, and the backing panel is drawn only while the feed is open.
 /// </summary>
 public static void ChatFeed(IPartyCanvas c, float x, float bottom, IReadOnlyList<ChatLine> lines, bool open)
 {
  float width = ChatWidth - ChatPadding - ChatPadding;
  float total = 0;
  for (int i = 0; i < lines.Count; i++) { WrapChat(c, lines[i], width); total += RowHeight(lines[i]); }
  if (total <= 0) return;
  float y = bottom - total;
  if (open) { c.Fill(x, y - ChatNameGap, ChatWidth, total + ChatNameGap, 0x101112, .78f); c.Fill(x, y - ChatNameGap, ChatWidth, 1, 0x454643); }
  for (int i = 0; i < lines.Count; i++) { ChatRow(c, x + ChatPadding, y, width, lines[i], open); y += RowHeight(lines[i]); }
 }
 /// <summary>
 /// One line takes 18 + 4 = 22; a wrapped line takes 40.
 /// </summary>
 static float RowHeight(ChatLine line) => ((line.Second == null ? 1 : 2) * ChatLineHeight) + ChatRowGap;
 /// <summary>
 /// The name column is NameWidth wide and the first line of the body follows after the gap. A
 /// second line starts back at x and spans the full width.
 /// </summary>
 static void ChatRow(IPartyCanvas c, float x, float y, float width, ChatLine line, bool open)
 {
  float o = line.Opacity;
  float bodyX = x + line.NameWidth + ChatNameGap, bodyWidth = x + width - bodyX;
  void Lines(float dx, float dy, float a, uint nameColor, uint color)
  {
   c.Text(x + dx, y + dy, line.NameWidth + ChatNameGap, ChatLineHeight, line.Name, ChatTextSize, nameColor, true, false, true, a);
   c.Text(bodyX + dx, y + dy, bodyWidth, ChatLineHeight, line.First, ChatTextSize, color, false, false, false, a);
   if (line.Second != null) c.Text(x + dx, y + ChatLineHeight + dy, width, ChatLineHeight, line.Second, ChatTextSize, color, false, false, false, a);
  }
  // When the feed is closed there is no panel, so a black copy offset by 1px keeps the text
  // readable.
  if (!open) Lines(1, 1, .7f * o, 0, 0);
  Lines(0, 0, o, line.Accent, 0xe8e4d9);
 }
 /// <summary>
 /// Stores the wrap result on the line. The name is measured and capped at 40% of the width. The
 /// body is split once at FitPrefix, and any remainder goes into Second unmeasured.
 /// </summary>
 public static void WrapChat(IPartyCanvas c, ChatLine line, float width)
 {
  // A line is rewrapped only when the width differs or First is null. Changing Text or Name needs
  // First reset before the next call.
  if (line.WrapWidth == width && line.First != null) return;
  line.WrapWidth = width;
  // For the feed width of 446, the name column is at most 178.4.
  line.NameWidth = Math.Min(c.TextWidth(line.Name, ChatTextSize, true, true), width * .4f);
  width -= line.NameWidth + ChatNameGap;
  int fit = FitPrefix(c, line.Text, width, ChatTextSize);
  if (fit >= line.Text.Length) { line.First = line.Text; line.Second = null; return; }
  line.First = line.Text[..fit].TrimEnd();
  line.Second = line.Text[fit..].TrimStart();
  if (line.Second.Length == 0) line.Second = null;
 }
 /// <summary>
 /// Same split as WrapChat for arbitrary text, without touching a ChatLine. Null or empty input
 /// comes back as is with no second part.
 /// </summary>
 public static (string First, string? Second) SplitLine(IPartyCanvas c, string text, float width, int size)
 {
  if (string.IsNullOrEmpty(text)) return (text, null);
  int fit = FitPrefix(c, text, width, size);
  if (fit >= text.Length) return (text, null);
  string rest = text[fit..].TrimStart();
  return (text[..fit].TrimEnd(), rest.Length == 0 ? null : rest);
 }
 /// Longest prefix that still measures inside the column, taken at a surrogate
 /// boundary, or the whole text when it already fits.
 static int FitPrefix(IPartyCanvas c, string text, float width, int size = 12)
 {
  // Texts of one char or less are returned whole, even if too wide.
  if (text.Length <= 1 || c.TextWidth(text, size, false, false) <= width) return text.Length;
  int lo = 1, hi = text.Length - 1;
  while (lo < hi)
  {
   int mid = (lo + hi + 1) / 2;
   if (c.TextWidth(text[..mid], size, false, false) <= width) lo = mid; else hi = mid - 1;
  }
  // never split a surrogate pair
  if (char.IsLowSurrogate(text[lo])) lo = lo > 1 ? lo - 1 : Math.Min(2, text.Length);
  // prefer a space behind the break so neither wrapped line starts mid-word
  int space = text.LastIndexOf(' ', Math.Min(lo, text.Length - 1));
  if (space <= 0) return lo;
  return space + 1;
 }
 /// <summary>
 /// With an empty field, 184 more is reserved for the key hint. That gives 470 - 60 - 184 = 226,
 /// otherwise 398.
 /// </summary>
 public static float ChatFieldWidth(bool empty) => ChatWidth - ChatTextX - (empty ? 172 + ChatPadding : ChatPadding);
 public const float ChatInputHeight = 30;
 public const float ChatTextX = 60;
 public static void ChatInput(IPartyCanvas c, float x, float y, bool empty)
 {
  c.Fill(x, y, ChatWidth, ChatInputHeight, 0x252627, .96f);
  c.Fill(x, y, ChatWidth, 1, 0xbba579, AllyBarOpacity); c.Fill(x, y + ChatInputHeight - 1, ChatWidth, 1, 0x454643);
  Diamond(c, x + 14, y + 15, 3, 0xbba579);
  c.Text(x + 24, y, 34, ChatInputHeight, "SAY", 9, 0xbba579, true);
  // The placeholder and key hint appear only while the field is empty.
  if (!empty) return;
  c.Text(x + ChatTextX, y, 200, ChatInputHeight, "Type a message", ChatTextSize, 0x666860);
  c.Text(x + ChatWidth - 176, y, 164, ChatInputHeight, "ENTER SEND  /  ESC CLOSE", 9, 0xaaa99f, false, true);
 }
 /// <summary>
 /// Without a callback, each button is drawn by ButtonSurface and the method returns (None, -1).
 /// With one, the callback handles each button. The last button reporting true sets the action,
 /// with its absolute row index for row buttons. Paging only reports Previous or Next; the caller
 /// changes page.
 /// </summary>
 public static (PartyModerationAction Action, int Selected) Moderation(IPartyCanvas c, float x, float y,
 float w, IReadOnlyList<PartyModerationRow> rows, bool bans, int banCount, int page,
 Func<float, float, float, float, string, bool, bool>? button = null)
 {
  var action = PartyModerationAction.None; int selected = -1;
  void B(float bx, float by, float bw, float bh, string label, PartyModerationAction kind, bool enabled = true, int index = -1)
  { if (button == null) ButtonSurface(c, bx, by, bw, bh, label, enabled: enabled); else if (button(bx, by, bw, bh, label, enabled)) { action = kind; selected = index; } }
  c.Text(x, y, w - 100, 24, "MANAGE PLAYERS", 16, 0xe8e4d9, false, false, true); B(x + w - 78, y, 78, 26, "BACK", PartyModerationAction.Back);
  B(x, y + 34, 132, 28, "PLAYERS", PartyModerationAction.Players);
  B(x + 142, y + 34, 132, 28, "BANS (" + banCount + ")", PartyModerationAction.Bans);
  c.Fill(x + (bans ? 142 : 0), y + 61, 132, 2, 0xbba579);
  // Ceiling division by 6, at least one page, and page is clamped into range. Example: 13 rows
  // make 3 pages, and page 5 becomes 2, showing just row 12.
  int pages = Math.Max(1, (rows.Count + 6 - 1) / 6); page = Math.Clamp(page, 0, pages - 1);
  int first = page * 6;
  for (int i = first; i < rows.Count && i < first + 6; i++)
  {
   float ry = y + 78 + (i - first) * 49; var row = rows[i]; c.Fill(x, ry, w, 44, 0x191a1b);
   c.Text(x + 12, ry + 3, w - 204, 21, Clean(row.Name), 13, 0xe8e4d9, true);
   c.Text(x + 12, ry + 24, w - 204, 16, row.Detail, 10, 0xaaa99f);
   // Ban is enabled only when the row allows it. Kick and Unban are always enabled.
   if (bans) B(x + w - 92, ry + 7, 80, 30, "UNBAN", PartyModerationAction.Unban, true, i);
   else { B(x + w - 180, ry + 7, 80, 30, "KICK", PartyModerationAction.Kick, true, i); B(x + w - 92, ry + 7, 80, 30, "BAN", PartyModerationAction.Ban, row.CanBan, i); }
  }
  if (rows.Count == 0) c.Text(x + 12, y + 92, w - 24, 24, bans ? "No banned Steam players." : "No other players in this session.", 13, 0xaaa99f);
  B(x, y + 374, 32, 26, "<", PartyModerationAction.Previous, page > 0); c.Text(x + 46, y + 374, 90, 26, (page + 1) + " / " + pages, 10, 0xaaa99f);
  B(x + 138, y + 374, 32, 26, ">", PartyModerationAction.Next, page < pages - 1);
  c.Text(x, y + 409, w, 22, bans ? "Steam bans stay saved until you unban the account." : "Kick removes a player. Ban also blocks their Steam account.", 10, 0xaaa99f);
  return (action, selected);
 }
 public const float RulesWidth = 532, RulesHeight = 436;
 /// <summary>
 /// Uses the same button pattern as Moderation. Selected options render in the primary style.
 /// Chosen carries the option index for Difficulty and PvpDamage, and -1 for the toggles.
 /// </summary>
 public static (PartyRulesAction Action, int Chosen) Rules(IPartyCanvas c, float x, float y, PartyRulesView v, PartyButton? button = null)
 {
  var action = PartyRulesAction.None; int chosen = -1;
  void B(float bx, float by, float bw, float bh, string label, bool selected, bool enabled, PartyRulesAction kind, int index = -1)
  { if (button == null) ButtonSurface(c, bx, by, bw, bh, label, selected, enabled); else if (button(bx, by, bw, bh, label, selected, enabled)) { action = kind; chosen = index; } }
  c.Fill(x, y, RulesWidth, RulesHeight, 0x191a1b); Frame(c, x, y, RulesWidth, RulesHeight, 0x454643);
  c.Text(x + 14, y + 10, 300, 22, "RULES", 16, 0xe8e4d9, false, false, true);
  c.Text(x + 14, y + 42, 200, 18, "DIFFICULTY", 10, 0xaaa99f, true);
  c.Text(x + 214, y + 42, 304, 18, v.DifficultyNote, 10, 0xaaa99f, false, true);
  // At most four difficulty buttons at a pitch of 127 are shown. Extra labels are ignored.
  for (int i = 0; i < v.DifficultyLabels.Length && i < 4; i++) B(x + 14 + i * 127, y + 64, 121, 32, v.DifficultyLabels[i], i == v.DifficultySelected, v.DifficultyEditable, PartyRulesAction.Difficulty, i);
  c.Text(x + 14, y + 104, 504, 18, v.DifficultyLine, 11, 0xe8e4d9);
  c.Text(x + 14, y + 124, 504, 18, v.DifficultyDetail, 10, 0xaaa99f);
  c.Fill(x + 14, y + 154, 504, 1, 0x454643); c.Text(x + 14, y + 166, 200, 18, "PVP", 10, 0xaaa99f, true);
  B(x + 14, y + 188, 150, 34, v.PvpOn ? "PVP ON" : "PVP OFF", v.PvpOn, v.PvpToggleEnabled, PartyRulesAction.Pvp);
  c.Text(x + 176, y + 188, 342, 34, v.PvpStatus, 11, v.PvpStatusColor);
  c.Text(x + 14, y + 234, 250, 18, "DAMAGE TO PLAYERS", 10, 0xaaa99f, true);
  c.Text(x + 264, y + 234, 254, 18, v.DamageNote, 10, 0xaaa99f, false, true);
  for (int i = 0; i < v.DamageLabels.Length && i < 4; i++) B(x + 14 + i * 127, y + 256, 121, 30, v.DamageLabels[i], i == v.DamageSelected, v.DamageEditable, PartyRulesAction.PvpDamage, i);
  c.Text(x + 14, y + 292, 504, 18, v.DamageLine, 10, 0xaaa99f);
  B(x + 14, y + 320, 190, 30, v.PvpAllowed ? "PVP ALLOWED" : "PVP NOT ALLOWED", v.PvpAllowed, v.PvpAllowedEditable, PartyRulesAction.PvpAllowed);
  c.Text(x + 216, y + 320, 302, 30, v.PvpAllowedNote, 10, 0xaaa99f);
  c.Fill(x + 14, y + 364, 504, 1, 0x454643);
  c.Text(x + 14, y + 374, 504, 18, "Players can only hurt each other when both have PvP on and are in the same area.", 10, 0xaaa99f);
  c.Text(x + 14, y + 394, 504, 18, "PvP can kill. In the PvP Arena you keep your crystals and respawn there.", 10, 0xaaa99f);
  if (!string.IsNullOrEmpty(v.ArenaNote)) c.Text(x + 14, y + 414, 504, 18, v.ArenaNote, 10, 0xaaa99f);
  return (action, chosen);
 }
 /// <summary>
 /// Ceiling division by 8, never below 1: 0 gives 1 and 9 gives 2.
 /// </summary>
 public static int RosterPages(int count) => Math.Max(1, (count + 8 - 1) / 8);
 /// <summary>
 /// Two-column grid of up to eight cards, four rows at a pitch of 100. Card i goes in column i % 2
 /// and row i / 2, and the page is clamped by RosterPages.
 /// </summary>
 public static void Roster(IPartyCanvas c, float x, float y, float w, IReadOnlyList<PartyMemberView> members, int page = 0)
 {
  c.Text(x, y, w - 80, 22, "COMPANIONS", 16, 0xe8e4d9, false, false, true); c.Text(x + w - 80, y, 80, 22, MemberCount(members.Count), 10, 0xaaa99f, false, true);
  float cw = (w - 10) / 2; int first = Math.Clamp(page, 0, RosterPages(members.Count) - 1) * 8;
  for (int i = 0; i < 8 && first + i < members.Count; i++) Card(c, x + (i % 2) * (cw + 10), y + 34 + (i / 2) * (CardHeight + 10), cw, members[first + i]);
  // With one member or none, the right-hand slot of the first row shows the placeholder.
  if (members.Count <= 1) { float sx = x + cw + 10, sy = y + 34; c.Fill(sx, sy, cw, CardHeight, 0x191a1b); c.Text(sx + 14, sy + 20, cw - 28, 22, "Awaiting companions", 16, 0xe8e4d9, false, false, true); c.Text(sx + 14, sy + 49, cw - 28, 20, "Invite a friend to your party.", 10, 0xaaa99f); }
 }
}
