/*
 * Holds one object's worth of numeric, flag and text settings with fixed defaults, read through
 * method-style getters. Only the strategy field can be changed after construction; every other
 * value keeps its initializer for the object's lifetime.
 */
namespace Canopy
{
    public class TuningParameters
    {
        private int maxIterations = 20000;

        private int decimalPlaces = 20;

        private double tolerance = 1e-09;

        /// <summary>
        /// Has no initializer and no setter, so IsActive() returns false for every instance;
        /// isVerbose behaves the same way.
        /// </summary>
        private bool isActive;

        /// <summary>
        /// Holds its type's default value until the Strategy(SimulationScope) overload assigns one.
        /// </summary>
        private SimulationScope strategy;

        private double minimumSpan = 2000.0;

        private double maximumSpan = 4000.0;

        private double stepSize = 100.0;

        private double batchSize = 4000.0;

        private double damping = 0.9;

        private double epsilon = 0.0001;

        private double warmupSteps = 25.0;

        private double weight = 1.0;

        private double interval = 12.0;

        /// <summary>
        /// Stored as a double even though it is a count, so callers receive 10.0 rather than 10.
        /// </summary>
        private double retries = 10.0;

        private double learningRate = 0.001;

        private bool autoRefresh = true;

        /// <summary>
        /// Shares the value 0.095 with lowerBound, but the two are separate fields.
        /// </summary>
        private double threshold = 0.095;

        private double multiplier = 2.0;

        private double capacity = 1000.0;

        private double lowerBound = 0.095;

        private double upperBound = 2.0;

        private double timeout = 5.0;

        /// <summary>
        /// Evaluated once per instance during construction, so Source() returns the same string for
        /// that object's whole lifetime.
        /// </summary>
        private string source = App.Resources.StringTable2.GetString211();

        private bool isVerbose;

        public int MaxIterations() => maxIterations;

        public int DecimalPlaces() => decimalPlaces;

        public double Tolerance() => tolerance;

        public bool IsActive() => isActive;

        public SimulationScope Strategy() => strategy;
        /// <summary>
        /// Overloads the getter by parameter and is the only mutator in the class.
        /// </summary>
        public void Strategy(SimulationScope e) => strategy = e;

        public bool IsVerbose() => isVerbose;

        public double MinimumSpan() => minimumSpan;

        public double MaximumSpan() => maximumSpan;

        public double StepSize() => stepSize;

        public double BatchSize() => batchSize;

        public double Damping() => damping;

        public double Epsilon() => epsilon;

        public double WarmupSteps() => warmupSteps;

        public double Weight() => weight;

        public double Interval() => interval;

        public double Retries() => retries;

        public double LearningRate() => learningRate;

        public bool AutoRefresh() => autoRefresh;

        public double Threshold() => threshold;

        public double Multiplier() => multiplier;

        public double Capacity() => capacity;

        public double LowerBound() => lowerBound;

        public double UpperBound() => upperBound;

        public double Timeout() => timeout;

        public string Source() => source;
    }
}
