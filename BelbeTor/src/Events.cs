/*
 * Defines the input codes a native window reports, and PipeMessage, the fixed byte layout in which
 * one input event crosses from native code to managed code.
 */
using System;
using System.Runtime.InteropServices;

namespace BelbeTor
{
	public enum MouseButton : byte
    {
		None,
        Left,
        Middle,
        Right,
	};

	public enum eKey : byte
    {
		Left = 1,
		Right,
		Up,
		Down,
		Control,
		Alt,
		Shift,
	};
    
	public enum eSpecialKey : byte
    {
		Tab = 1,
		Backspace,
		Escape,
		Printscreen,
		Home,
		End,
		PageUp,
		PageDown,
		Copy,
		Paste,
		Enter,
		F1,
		F2,
		F3,
		F4,
		F5,
		F6,
		F7,
		F8,
		F9,
		F10,
		F11,
		F12
	};
    
    [StructLayout(LayoutKind.Explicit)]
    public struct PipeMessage
    {
        public enum PipeMessageType : byte
        {
            MouseDown = 1,
            MouseUp,
            MouseMove,
            KeyPress,
            SpecialKeyPress,
            KeyDown,
            KeyUp,
            MouseWheel
        }
        
        /// <summary>
        /// Bytes 1 to 4 are shared by the X coordinate, key, special key, key action and wheel
        /// fields, so writing any one overwrites the others. Y sits at bytes 5 to 8 and the button
        /// at byte 9.
        /// </summary>
        [FieldOffset(0)] public PipeMessageType MyType;
        [FieldOffset(1)] public int MyPointX;
        [FieldOffset(1)] public UInt16 MyKeyPress;
        [FieldOffset(1)] public byte MySpecialKeyPress;
        [FieldOffset(1)] public byte MyKeyAction;
        [FieldOffset(1)] public int MyMouseWheel;
        
        [FieldOffset(5)] public int MyPointY;
        
        [FieldOffset(9)] public byte MyMouseButton;
    }
}
