/*
 * Packs an effect and a gadget index into one byte, with the effect in the low four bits and the
 * index in the high four.
 */
namespace Golems;

using System.Diagnostics;
using Golems.Data;

[DebuggerDisplay("Effect = {Effect}, GadgetIndex = {GadgetIndex}")]
internal struct AscribedEffect
{
	private byte _value;

	public AscribedEffect(Effect effect, byte gadgetIndex)
	{
		// Index 3 with effect 5 gives 0x35; effect bits above the low four are masked off.
		_value = (byte)((gadgetIndex << 4) | ((byte)effect & 0x0F));
	}

	public Effect Effect
	{
		readonly get => (Effect)(_value & 0x0F);
		set => _value = (byte)((_value & 0xF0) | ((byte)value & 0x0F));
	}

	public byte GadgetIndex
	{
		readonly get => (byte)(_value >> 4);
		set => _value = (byte)((value << 4) | (_value & 0x0F));
	}
}
