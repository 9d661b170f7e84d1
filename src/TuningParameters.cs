namespace Canopy
{
    public class TuningParameters
    {
        private int maxIterations = 20000;

        private int decimalPlaces = 20;

        private double tolerance = 1e-09;

        private bool isActive;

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

        private double retries = 10.0;

        private double learningRate = 0.001;

        private bool autoRefresh = true;

        private double threshold = 0.095;

        private double multiplier = 2.0;

        private double capacity = 1000.0;

        private double lowerBound = 0.095;

        private double upperBound = 2.0;

        private double timeout = 5.0;

        private string source = App.Resources.StringTable2.GetString211();

        private bool isVerbose;

        public int MaxIterations
        {
            get { return maxIterations; }
            set { maxIterations = value; }
        }

        public int DecimalPlaces
        {
            get { return decimalPlaces; }
            set { decimalPlaces = value; }
        }

        public double Tolerance
        {
            get { return tolerance; }
            set { tolerance = value; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public SimulationScope Strategy
        {
            get { return strategy; }
            set { strategy = value; }
        }

        public bool IsVerbose
        {
            get { return isVerbose; }
            set { isVerbose = value; }
        }

        public double MinimumSpan
        {
            get { return minimumSpan; }
            set { minimumSpan = value; }
        }

        public double MaximumSpan
        {
            get { return maximumSpan; }
            set { maximumSpan = value; }
        }

        public double StepSize
        {
            get { return stepSize; }
            set { stepSize = value; }
        }

        public double BatchSize
        {
            get { return batchSize; }
            set { batchSize = value; }
        }

        public double Damping
        {
            get { return damping; }
            set { damping = value; }
        }

        public double Epsilon
        {
            get { return epsilon; }
            set { epsilon = value; }
        }

        public double WarmupSteps
        {
            get { return warmupSteps; }
            set { warmupSteps = value; }
        }

        public double Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public double Interval
        {
            get { return interval; }
            set { interval = value; }
        }

        public double Retries
        {
            get { return retries; }
            set { retries = value; }
        }

        public double LearningRate
        {
            get { return learningRate; }
            set { learningRate = value; }
        }

        public bool AutoRefresh
        {
            get { return autoRefresh; }
            set { autoRefresh = value; }
        }

        public double Threshold
        {
            get { return threshold; }
            set { threshold = value; }
        }

        public double Multiplier
        {
            get { return multiplier; }
            set { multiplier = value; }
        }

        public double Capacity
        {
            get { return capacity; }
            set { capacity = value; }
        }

        public double LowerBound
        {
            get { return lowerBound; }
            set { lowerBound = value; }
        }

        public double UpperBound
        {
            get { return upperBound; }
            set { upperBound = value; }
        }

        public double Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public string Source
        {
            get { return source; }
            set { source = value; }
        }
    }
}
