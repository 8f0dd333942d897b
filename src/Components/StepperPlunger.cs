/*
 * Moves a plunger with a stepper driver, converting plunger units into driver commands. Positions
 * are fractions of the travel range, and speeds are driver units divided by Gearing. The
 * constructor stops the driver and loads fixed motion settings. SetSpeed jogs continuously; Zero
 * homes to a sensor when the position reads zero and then moves; MoveTo and Retract run positional
 * moves. Positions and jog speeds are negated between plunger and driver, and every speed is
 * clamped to the largest of the three speed limits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GeneralEventArg;
using StepperDrivers;

namespace Components
{
    public class StepperPlunger : IPlunger
    {
        private StepperDrivers.IStepperDriver Connection;
        private double Accel;
        private double Decel;
        private int MicroStep;
        private double JogAcc;
        private int HomeSensor;
        private int LimitStatus;
        private int EnableStatus;
        private double Gearing;

        private double _MaxClose;
        private double _SpeedRes;
        private double _MaxSpeed;
        private double _ResetSpeed;
        private double _MaxLowPressureRetractSpeed;


        /// <summary>
        /// This is the fraction of travel: the negated driver count over _MaxClose. For example, a
        /// driver at -5000 with _MaxClose 10000 reads 0.5.
        /// </summary>
        public double Position
        {
            get
            {
                return _Position / _MaxClose;
            }
            private set { }
        }

        private double _Position
        {
            get
            {
                return Connection.GetPos() * -1;
            }
            set { }

        }

        public double SpeedRes
        {
            get
            {
                return _SpeedRes / Gearing;
            }
        }

        /// <summary>
        /// _Speed holds the last jog command in negated driver units, so negating it and dividing
        /// by Gearing recovers the plunger speed. It is 0 after Stop.
        /// </summary>
        public double Speed
        {
            get
            {
                return _Speed * -1 / Gearing;
            }
            private set
            {
                _Speed = value * Gearing;
            }
        }

        public double MaxSpeed
        {
            get
            {
                return _MaxSpeed / Gearing;
            }
            private set { }
        }

        public double ResetSpeed
        {
            get
            {
                return _ResetSpeed / Gearing;
            }
            private set { }
        }

        public double MaxLowPressureRetractSpeed
        {
            get
            {
                return _MaxLowPressureRetractSpeed / Gearing;
            }
            private set { }
        }

        private double _Speed = 0;

        public StepperPlunger(object connection, int homeSensor, double gearing, double plungerRange)
        {
            try
            {
                Connection = (StepperDrivers.IStepperDriver)connection;
            }
            catch (InvalidCastException e)
            {
                throw new ArgumentException("Invalid Stepper driver for plunger", e);
            }

            _SpeedRes = 0.0042;
            Accel = 20;
            Decel = 20;
            JogAcc = 20;
            MicroStep = 200;
            // With MicroStep 200 the factor is 1, so _MaxClose equals plungerRange in driver
            // counts.
            _MaxClose = plungerRange * (MicroStep / (double)200);
            _MaxSpeed = 15;
            _ResetSpeed = 50;
            _MaxLowPressureRetractSpeed = 50;
            double MaxAccel = 250;
            HomeSensor = homeSensor;
            LimitStatus = 2;
            EnableStatus = 3;
            Gearing = gearing;

            // The driver is stopped before its settings are loaded. Jog speed starts at 0, so
            // nothing moves until SetSpeed.
            Connection.Stop();
            Connection.SetVelocity(_MaxSpeed);
            Connection.SetAccel(Accel);
            Connection.SetDecel(Decel);
            Connection.SetMicroStep(MicroStep);
            Connection.DefineLimits(LimitStatus);
            Connection.SetJogAcc(JogAcc);
            Connection.SetMaxAccel(MaxAccel);
            Connection.SetJogSpeed(0);
            Connection.SetEnable(EnableStatus, 0);
        }

        /// <summary>
        /// Example with Gearing 2 and a commanded speed of 1: the scaled speed 2 is under the clamp
        /// of 50, 2 / 0.0042 truncates to 476, and the driver gets -1.9992. Because truncation goes
        /// toward zero, any scaled speed below 0.0042 in size becomes 0 and stops the plunger.
        /// </summary>
        public bool SetSpeed(double commandedSpeed)
        {
            double speed = commandedSpeed * Gearing;
            if (Math.Abs(speed) > (Math.Max(Math.Max(_MaxSpeed, _MaxLowPressureRetractSpeed), _ResetSpeed)))
                speed = Math.Max(Math.Max(_MaxSpeed, _MaxLowPressureRetractSpeed), _ResetSpeed) * Math.Sign(speed);
            double finalSpeed = -(int)(speed / _SpeedRes) * _SpeedRes;
            if (finalSpeed == 0)
            {
                Stop();
                return true;
            }
            // Starting from rest, the jog must be set up once: continuous distance, enable, then
            // begin. Later calls only change the speed.
            if (_Speed == 0)
            {
                Connection.SetDistance(-1);
                Connection.SetEnable(EnableStatus, 0);
                Connection.BeginJog();
            }
            Connection.ChangeJogSpeed(finalSpeed);
            _Speed = finalSpeed;
            return true;
        }

        public bool Stop()
        {
            Connection.Stop();
            _Speed = 0;
            return true;
        }

        /// <summary>
        /// Homing runs only when the driver position reads exactly 0. Otherwise the existing zero
        /// is kept and only the final move at _ResetSpeed runs.
        /// </summary>
        public bool Zero(double position)
        {
            Connection.Stop();
            Connection.SetVelocity(_MaxSpeed);
            Connection.SetDistance(1);

            if (_Position == 0)
            {
                Connection.FeedToSensor(HomeSensor, true); //drive to the sensor

                // The seed strings differ from any position text, so the loop reads at least
                // twice, 200 ms apart. It ends when two reads in a row match.
                string current = "start";
                string old = "";
                while (current != old) //wait until the motor has finished driving to the sensor by checking that the end is still.
                {
                    Task.Delay(200).Wait();
                    old = current;
                    current = Connection.GetPos().ToString();
                }
                Connection.SetZero(); //set the zero point.
            }

            Connection.SetVelocity(_ResetSpeed);
            Connection.SetDistance(-1);
            // For example, position 0.5 with _MaxClose 10000 moves to -5000. The cast truncates
            // fractional counts toward zero.
            Connection.MoveTo((int)(-_MaxClose * position)); //move to the specified position.
            return true;

        }
        public void MoveTo(double position, double speed)
        {
            // Speed is scaled by Gearing and clamped as in SetSpeed, keeping its sign, but it is
            // not truncated to _SpeedRes.
            double property = speed * Gearing;
            if (Math.Abs(property) > (Math.Max(Math.Max(_MaxSpeed, _MaxLowPressureRetractSpeed), _ResetSpeed)))
                property = Math.Max(Math.Max(_MaxSpeed, _MaxLowPressureRetractSpeed), _ResetSpeed) * Math.Sign(property);
            Connection.SetVelocity(property);
            // As in Zero and Retract, the target is negated for the driver.
            Connection.MoveTo((int)(-_MaxClose * position));
        }

        public void Retract(double position, double speed)
        {
            double property = speed * Gearing;
            if (Math.Abs(property) > (Math.Max(Math.Max(_MaxSpeed, _MaxLowPressureRetractSpeed), _ResetSpeed)))
                property = Math.Max(Math.Max(_MaxSpeed, _MaxLowPressureRetractSpeed), _ResetSpeed) * Math.Sign(property);
            int distance = 1;
            // Unlike MoveTo, Retract stops any current motion and sets distance 1 before the move,
            // as Zero does.
            Connection.Stop();
            Connection.SetDistance(distance);
            Connection.SetVelocity(property);
            Connection.MoveTo((int)(-_MaxClose * position));
        }

        public bool GetMovingStatus() => Connection.GetMovingStatus();
    }

}
