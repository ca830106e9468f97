/*
 * Shared palette of six-hex-digit color values, plus a fixed set of eight accents picked by id.
 */
using UnityEngine;

namespace AILimitCoop.UI;

public static class PartyTheme
{
	public const uint Background = 0x101112;
	public const uint Card = 0x191A1B;
	public const uint Raised = 0x252627;
	public const uint Line = 0x454643;
	public const uint Text = 0xE8E4D9;
	public const uint Muted = 0xAAA99F;
	public const uint Gold = 0xBBA579;
	public const uint Health = 0xC9CCC4;
	public const uint Warning = 0xC5AA78;
	public const uint Danger = 0xD58A7B;
	public const uint Edge = 0x77786F;
	public const uint Dim = 0x666860;
	public const uint Sync = 0x7FA7C9;
	static readonly uint[] Accents =
	{
		0xBBA579, 0xBBC3C7, 0xB2B5A7, 0xC1B6A6, 0xA5B8BF, 0xC3B9A0, 0xAFB8AE, 0xBCB2B4
	};

	/// <summary>
	/// Taking the absolute value of the remainder keeps negative ids in range: id -3 gives -3 % 8 =
	/// -3, which becomes index 3, and id 10 gives index 2.
	/// </summary>
	public static uint Accent(int id) => Accents[System.Math.Abs(id % Accents.Length)];
}
