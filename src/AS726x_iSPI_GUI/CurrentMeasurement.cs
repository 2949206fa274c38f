/*
 * Holds one measurement's raw, corrected and calibrated channel arrays, and wraps the Win32
 * RegisterHotKey and UnregisterHotKey calls so a form can bind a system-wide key combination.
 * GlobalHotkeys keeps the form, id, modifier and key together, so Unregister later releases the
 * same id on the same window handle.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AS726x_iSPI_GUI
{
    public struct CurrentMeasVal
    {
        public UInt16[] _rawValues;
        public float[] _calValues;
        public float[] _cal_XYZ;
        public float[] _cal_xy1931;
        public float[] _cal_uvpri;
        public float[] _cal_uv;
        public float[] _cal_DUV;
        public float[] _cal_LUX;
        public float[] _cal_CCT;
        public float[] _basicValues;
        public float[] _correctedValues;
        /// <summary>
        /// NaN marks a measurement with no ntu value unless the caller passes one.
        /// </summary>
        public double _ntu;

        public CurrentMeasVal(UInt16[] rawValues, float[] basicValues, float[] corrValues, float[] calValues, float[] cal_XYZ, float[] cal_xy1931, float[] cal_uvpri, float[] cal_uv, float[] cal_DUV, float[] cal_LUX, float[] cal_CCT, double ntu = Double.NaN)
        {
            _rawValues = rawValues;
            _basicValues = basicValues;
            _correctedValues = corrValues;
            _calValues = calValues;
            _cal_XYZ = cal_XYZ;
            _cal_xy1931 = cal_xy1931;
            _cal_uvpri = cal_uvpri;
            _cal_uv = cal_uv;
            _cal_DUV = cal_DUV;
            _cal_LUX = cal_LUX;
            _cal_CCT = cal_CCT;
            _ntu = ntu;
        }
    }

    public class GlobalHotkeys
    {
        private Form form;
        private int id;
        private int modifier;
        private int key;

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// The Keys value is cast to its integer virtual-key code, and modifier is passed to the
        /// API unchanged as its modifier flags.
        /// </summary>
        public GlobalHotkeys(Form form, int id, int modifier, Keys key)
        {
            this.form = form;
            this.id = id;
            this.modifier = modifier;
            this.key = (int)key;
        }

        public bool Register()
        {
            // Returns false when Windows refuses the binding, for example when the combination is
            // already registered.
            return RegisterHotKey(form.Handle, id, modifier, key);
        }

        public bool Unregister()
        {
            // Succeeds only for the handle and id that Register used.
            return UnregisterHotKey(form.Handle, id);
        }
    }
}
