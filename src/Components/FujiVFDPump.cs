using System;
using System.Collections.Generic;


namespace Components
{
    /// <summary>
    /// Pump class for Fuji Mini Inverter VFD
    /// </summary>
    public class FujiVFDPump : IPumpContinuous
    {
        /// <summary>
        /// Fuji mini VFD that controls the speed of the pump
        /// </summary>
        private VFDs.FujiMiniVFD VFD;

        /// <summary>
        /// ProOpen that enables the pump
        /// </summary>
        private IOModules.ProOpen EnableIO;

        /// <summary>
        /// Array that is module, pin address of the pump enable line
        /// </summary>
        private int[] EnableAddress;

        /// <summary>
        /// Max speed of pump
        /// </summary>
        private double _MaxSpeed;

        public double Speed 
        { 
            get
            {
                // _Speed is held in drive units and reported in caller units. Example: with a
                // ratio of 90, setting 0.5 stores 45.
                return _Speed/SpeedRatio;
            }
            private set
            {
                _Speed = value*SpeedRatio;
            }
        }

        public double MaxSpeed 
        { 
            get
            {
                // The limits are fixed in drive units and divided by the ratio on every read.
                // Example: a maximum of 90 with ratio 90 reads as 1.0.
                return _MaxSpeed/SpeedRatio;
            }
            // Assignments are ignored; the limits only change through the constructor.
            private set{}
        }

        /// <summary>
        /// Min speed of pump
        /// </summary>
        private double _MinSpeed;

        public double MinSpeed 
        { 
            get
            {
                // Example: a minimum of 4.0 with ratio 90 reads as about 0.044.
                return _MinSpeed/SpeedRatio;
            }
            private set
            {

            }
        }

        /// <summary>
        /// Resultion of drive freq. Drive does not accept more
        /// granular setting for speed
        /// </summary>
        private double _SpeedRes;
        
        public double SpeedRes 
        { 
            get
            {
                // Example: a resolution of 0.1 with ratio 90 reads as about 0.0011.
                return _SpeedRes/SpeedRatio;
            }
        }

        /// <summary>
        /// Hidden version of speed variable
        /// </summary>
        private double _Speed = 0;

        /// <summary>
        /// Ratio of drive frequency to the advancement of the plunger
        /// in ml/sec
        /// </summary>
        private double SpeedRatio = 90;

        /// <summary>
        /// Pump class for Fuji Mini Inverter VFD
        /// </summary>
        /// <param name="connection">
        ///     Array that is the VFD and the ProOpen ([VFD, ProOpen])
        /// </param>
        /// <param name="speedRatio">
        ///     Ratio of drive frequency to the advancement of the plunger
        /// in ml/sec
        /// </param>
        public FujiVFDPump(object[] connection, double speedRatio, int[] enableAddress)
        {
            VFD = (VFDs.FujiMiniVFD)connection[0];
            EnableIO = (IOModules.ProOpen)connection[1];

            // The drive is stopped before its registers are written. The byte values are written
            // as given.
            VFD.Stop();
            //set max freq to inital max freq
            VFD.SetRegister(VFDs.FujiMiniVFD.FunctionCode.H, 30, new List<byte>{0, 0x03});
            //set upper freq to inital max freq
            VFD.SetRegister(VFDs.FujiMiniVFD.FunctionCode.E, 1, new List<byte>{0x03, 0xEF});
            //set accell time
            VFD.SetRegister(VFDs.FujiMiniVFD.FunctionCode.C, 5, new List<byte>{0x01, 0x2C});

            EnableAddress = enableAddress;
            // SpeedRatio holds the field default of 90 until here.
            SpeedRatio = speedRatio;

            _SpeedRes = 0.1;
            _MaxSpeed = 90.0;
            _MinSpeed = 4.0;
        }

        /// <summary>
        /// Function to engage this speed based on the speed ratio
        /// </summary>
        /// <param name="speed">Speed to engage in ml/sec</param>
        public void SetSpeed(double speed)
        {
            // The enable line is asserted on every call, before the frequency is written. The
            // speed is not limited to MinSpeed or MaxSpeed here.
            EnableIO.SetOutput(EnableAddress[0], EnableAddress[1], true);
            VFD.SetSpeed(speed*SpeedRatio);
            // Speed still holds the previous value here, so Start is sent only when the pump was
            // stopped. A call with 0 while stopped still enables and starts the drive.
            if (Speed == 0) VFD.Start();
            Speed = speed;
        }

        /// <summary>
        /// Stop the Pump.
        /// </summary>
        public void Stop()
        {
            // The drive stops before its enable line is released. Setting Speed to 0 makes the
            // next SetSpeed send Start.
            VFD.Stop();
            EnableIO.SetOutput(EnableAddress[0], EnableAddress[1], false);
            Speed = 0;
        }
    }
}
