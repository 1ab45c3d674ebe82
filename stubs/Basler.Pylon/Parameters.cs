// Stand-in for Basler's pylon .NET SDK (Basler.Pylon.dll): the emulated camera's parameters. See README.md.
using System;

namespace Basler.Pylon
{
    public sealed class ParameterName<T>
    {
        internal readonly string Name;

        internal ParameterName(string name)
        {
            Name = name;
        }
    }

    public static class PLCamera
    {
        public static readonly ParameterName<long> Width = new ParameterName<long>("Width");
        public static readonly ParameterName<long> Height = new ParameterName<long>("Height");
        public static readonly ParameterName<long> ExposureTimeRaw = new ParameterName<long>("ExposureTimeRaw");
        public static readonly ParameterName<long> GainRaw = new ParameterName<long>("GainRaw");
        public static readonly ParameterName<double> ExposureTime = new ParameterName<double>("ExposureTime");
        public static readonly ParameterName<double> Gain = new ParameterName<double>("Gain");
    }

    public static class PLCameraInstance
    {
        public static readonly ParameterName<long> MaxNumBuffer = new ParameterName<long>("MaxNumBuffer");
    }

    public class ParameterCollection
    {
        readonly Camera camera;

        internal ParameterCollection(Camera camera)
        {
            this.camera = camera;
        }

        public Parameter<long> this[ParameterName<long> name]
        {
            get { return camera.Find(name); }
        }

        public Parameter<double> this[ParameterName<double> name]
        {
            get { return camera.Find(name); }
        }
    }

    public class Parameter<T> where T : IComparable<T>
    {
        readonly string name;
        readonly T minimum, maximum, increment;
        T value;

        internal Parameter(string name, T minimum, T maximum, T increment, T value)
        {
            this.name = name;
            this.minimum = minimum;
            this.maximum = maximum;
            this.increment = increment;
            this.value = value;
        }

        public T GetMinimum() { return minimum; }

        public T GetMaximum() { return maximum; }

        public T GetIncrement() { return increment; }

        public T GetValue() { return value; }

        public void SetValue(T newValue)
        {
            if (newValue.CompareTo(minimum) < 0 || newValue.CompareTo(maximum) > 0)
                throw new ArgumentOutOfRangeException(name, newValue, name + " must lie between " + minimum + " and " + maximum + ".");
            value = newValue;
        }
    }
}
