/*
 * Owns an unmanaged HGlobal block that holds a structure; on release it runs the supplied cleanup
 * delegate on the block, then frees the block itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Updater.Win32
{
	internal sealed class HGlobalStructSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		readonly Action<IntPtr> m_destroyStructureMethod;

		public HGlobalStructSafeHandle(Action<IntPtr> destroyStructureMethod, IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
		{
			if (destroyStructureMethod == null)
				throw new ArgumentNullException("destroyStructureMethod");

			m_destroyStructureMethod = destroyStructureMethod;

			SetHandle(preexistingHandle);
		}

		/// <summary>
		/// Not called for a zero or -1 pointer, or when ownsHandle was false; an exception is
		/// reported as a failed release instead of being thrown.
		/// </summary>
		protected override bool ReleaseHandle()
		{
			try
			{
				m_destroyStructureMethod(handle);
				Marshal.FreeHGlobal(handle);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
