/*
 * Holds the settings, limits and latest readings for one spectral sensor of a given device kind,
 * exposed to other code through properties. The constructor sizes the measurement buffers by
 * device kind. AS7261 gets XYZ, chromaticity, DUV, lux and CCT arrays, AS7262 and AS7263 get six
 * calibrated channel values, and any other kind gets only the six raw values. It also sets default
 * gain and LED step tables, integration-time and count limits, and black and white reference
 * arrays. It builds a 101-row temperature compensation table filled with 1.0 and starts an empty
 * NTU parameter list. Most properties store and return values unchanged, except MaxCounts and
 * MinCounts, which clamp their input, and FwVersion, which is built from the three firmware parts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using System.Media;
using FTD2XX_NET;
using AS726x_GUI;

namespace AS726x_iSPI_GUI {
   public class Sensor {
      /// <summary>
      /// Starts at 0 and is only stored and returned here, never updated by this class.
      /// </summary>
      private int _nbrSamples;
      private float _intTime;
      private int _gainLevel;
      private string _gainStr;
      private float[] _gainList;

      private CurrentMeasVal _currentMeasVal;
      private List<CurrentMeasVal> _currentMeasValList;

      private DeviceNames _devName;

      private UInt16 _fwMajor;
      private UInt16 _fwMinor;
      private UInt16 _fwSub;

      private float _intTemp;
      private float _extTemp;
      private string _ledOutputMs;
      private float[] _ledScaleList;

      private float _baseTime;
      private float _stepsPerBaseTime;

      private byte _maxGain;
      private byte _maxIntTime;
      private byte _minIntTime;
      private int _maxCounts;
      private int _minCounts;

      private float [] _blackRefVal;
      private float [] _whiteRefVal;

      private List<NtuCalcParam> _ntuCalcParamList;

      private TempCompensation _tempComp;


      // public members
      public Sensor(DeviceNames devName) {
         _devName = devName;
         // Counters and limits
         _nbrSamples = 0;
         // Integration time and gain level start at -1 and the gain text starts empty, so they
         // hold no real setting until a caller assigns one.
         _intTime = -1.0f;
         _gainLevel = -1;
         _gainStr = "";
         // Four multipliers, so valid indexes run from 0 to 3, which matches the _maxGain value of
         // 3 set below.
         _gainList = new float[] { 1.0f, 3.7f, 16.0f, 64.0f }; //Table 11 in datasheet,

         // Firmware version
         _fwMajor = 0;
         _fwMinor = 0;
         _fwSub = 0;

         // Temperature values
         // Internal temp in AS7262 and AS7263
         _intTemp = 0.0f;
         // External temp only in AS7263
         _extTemp = 0.0f;

         // Drive current for LED
         _ledOutputMs = "";

         // Current measurement values
         _currentMeasVal._rawValues = new UInt16[6];

         // Starts empty; this class never adds to it.
         _currentMeasValList = new List<CurrentMeasVal>();

         // Only the arrays for the matching device kind are created, so the other calibrated
         // fields stay unassigned and code reading them must check the device kind first.
         if (_devName == DeviceNames.AS7261)
         {
            _currentMeasVal._cal_XYZ = new float[3];
            _currentMeasVal._cal_xy1931 = new float[2];
            _currentMeasVal._cal_uvpri = new float[2];
            _currentMeasVal._cal_uv = new float[2];
            _currentMeasVal._cal_DUV = new float[1];
            _currentMeasVal._cal_LUX = new float[1];
            _currentMeasVal._cal_CCT = new float[1];
            _currentMeasVal._ntu = 0;
         }
         else if ((_devName == DeviceNames.AS7262) || (_devName == DeviceNames.AS7263))
         {
            // One calibrated value for each of the six raw channels.
            _currentMeasVal._calValues = new float[6];
         }

         // steps in mA
         _ledScaleList = new float[] { 1.0f, 2.0f, 4.0f, 8.0f };

         _baseTime = 2.8f; // Time for one ms. (ms)
         // Two to the tenth gives 1024 steps; both values are read-only through their properties.
         _stepsPerBaseTime = (float)Math.Pow(2, 10); // Max nbr of steps per base time

         _maxGain = 3;
         _maxIntTime = 255;
         _minIntTime = 10;

         // The defaults of 50000 and 1000 are set directly on the fields, so the clamping in the
         // property setters does not apply to them.
         _maxCounts = 50000;
         _minCounts = 1000;

         // The black reference starts at all zeros and the white reference at all ones, both with
         // six entries to match the six channels.
         _blackRefVal = new float[6];
         _whiteRefVal = new float[6];
         for (int i = 0; i < _whiteRefVal.Length; i++)
         {
            _whiteRefVal[i] = 1.0f;
         }

         _tempComp = new TempCompensation();
         _tempComp.isTempComp = false; // We should not use temp compensation until we have read all temp data from file
         const int _nbrTempValues = 101;
         // Index i holds temperature i, so a row can be found by its temperature, and tempMax
         // becomes 101 - 1 = 100.
         _tempComp.temperature = new int[_nbrTempValues]; // From 0 to 100 degrees C
         _tempComp.tempMin = 0;
         _tempComp.tempMax = _tempComp.temperature.Length - 1;
         // 101 rows by 6 channels, and every entry is set to 1.0 in the loop below.
         _tempComp.compValue = new float[_nbrTempValues, 6];
         for (int i = 0; i < _tempComp.temperature.Length; i++)
         {
            _tempComp.temperature[i] = i;
            for (int j = 0; j < _tempComp.compValue.GetLength(1); j++)
            {
               _tempComp.compValue[i, j] = 1.0f;
            }
         }

         _ntuCalcParamList = new List<NtuCalcParam>();
      }

      public int NbrSamples {
         get {
            return _nbrSamples;
         }
         set {
            _nbrSamples = value;
         }
      }

      public CurrentMeasVal CurrentMeasVal {
         get {
            return _currentMeasVal;
         }
         set {
            _currentMeasVal = value;
         }
      }

      public List<CurrentMeasVal> CurrentMeasValList {
         get {
            return _currentMeasValList;
         }
         set {
            _currentMeasValList = value;
         }
      }

      public UInt16 FwMajor {
         get {
            return _fwMajor;
         }
         set {
            _fwMajor = value;
         }
      }
      public UInt16 FwMinor {
         get {
            return _fwMinor;
         }
         set {
            _fwMinor = value;
         }
      }
      public UInt16 FwSub {
         get {
            return _fwSub;
         }
         set {
            _fwSub = value;
         }
      }

      public string FwVersion {
         get
         {
            // The "D" format adds no zero padding, so major 1, minor 2 and sub 13 give "1.2.13".
            return _fwMajor.ToString("D") + "." + _fwMinor.ToString("D") + "." + _fwSub.ToString("D");
         }
      }

      public float IntTime {
         get {
            return _intTime;
         }
         set {
            _intTime = value;
         }
      }
      public int GainLevel {
         get {
            return _gainLevel;
         }
         set {
            _gainLevel = value;
         }
      }
      public string GainStr {
         get {
            return _gainStr;
         }
         set {
            _gainStr = value;
         }
      }
      /// <summary>
      /// The getter hands out the array itself rather than a copy, so changing an element through
      /// it changes the sensor's table.
      /// </summary>
      public float[] GainList {
         get {
            return _gainList;
         }
         set {
            _gainList = value;
         }
      }



      public float IntTemp {
         get {
            return _intTemp;
         }
         set {
            _intTemp = value;
         }
      }
      public float ExtTemp {
         get {
            return _extTemp;
         }
         set {
            _extTemp = value;
         }
      }
      public string LedOutputCurrentMs {
         get {
            return _ledOutputMs;
         }
         set {
            _ledOutputMs = value;
         }
      }

      public float[] LedScaleList {
         get {
            return _ledScaleList;
         }
         set {
            _ledScaleList = value;
         }
      }


      /// <summary>
      /// Read-only, since only the constructor sets it.
      /// </summary>
      public float BaseTime {
         get {
            return _baseTime;
         }
      }
      public float StepsPerBaseTime {
         get {
            return _stepsPerBaseTime;
         }
      }

      public byte MaxGain {
         get {
            return _maxGain;
         }
         set {
            _maxGain = value;
         }
      }
      public byte MaxIntTime {
         get {
            return _maxIntTime;
         }
         set {
            _maxIntTime = value;
         }
      }
      public byte MinIntTime {
         get {
            return _minIntTime;
         }
         set {
            _minIntTime = value;
         }
      }

      public int MaxCounts {
         get {
            return _maxCounts;
         }
         set {
            // Values are forced into the range 0 to 65536, so 70000 is stored as 65536 and -5 as
            // 0.
            if( value < 0 ) {
               value = 0;
            } else if( value > 65536 ) {
               value = 65536;
            }
            _maxCounts = value;
         }
      }
      public int MinCounts {
         get {
            return _minCounts;
         }
         set {
            // Uses the same 0 to 65536 clamp as MaxCounts, applied on its own with no comparison
            // against it.
            if( value < 0 ) {
               value = 0;
            } else if( value > 65536 ) {
               value = 65536;
            }
            _minCounts = value;
         }
      }

      /// <summary>
      /// The setter accepts an array of any length and stores it as given.
      /// </summary>
      public float[] BlackRefVal {
         get {
            return _blackRefVal;
         }
         set {
            _blackRefVal = value;
         }
      }

      public float[] WhiteRefVal {
         get {
            return _whiteRefVal;
         }
         set {
            _whiteRefVal = value;
         }
      }

      public TempCompensation TempComp {
         get {
            return _tempComp;
         }
         set {
            _tempComp = value;
         }
      }

      public List<NtuCalcParam> NtuCalcParamList {
         get {
            return _ntuCalcParamList;
         }
         set {
            _ntuCalcParamList = value;
         }
      }

   }

}
