/*
 * Holds the parameters for the external solver as pairs of getter and setter methods, with
 * defaults set in field initializers. SimulationExporter reads the model name, directories,
 * executable path, symmetry flag, sample count and layer path, and passes the whole object to
 * ModelWriter. Setters store values without any validation.
 */
using App.Resources;

namespace Canopy
{
    /// <summary>
    /// 外部シミュレーションアプリケーションに渡すパラメータを管理するクラスです。
    /// </summary>
    public class SimulationSettings
    {
        private int samples = 50;
        private int maxPoints = 100;
        private double tolerance = 0.001;
        private int smoothingPasses = 4;
        private int startIndex = 1;
        private int retryCount = 10;
        private int timeoutSeconds = 15;
        private double maxStress = 500.0;
        private double poissonRatio = 0.3;
        private double thermalExpansion = 0.00000139;
        private double damping = 0.04;
        private double temperature = 300.0;
        private double friction = 0.3;
        private double heatCapacity = 0.00000115;
        private double viscosity = 0.04;
        /// <summary>
        /// The gravity, porosity and meshOrder fields, and isSymmetric below, have no initializer,
        /// so they start at 0 or false.
        /// </summary>
        private double gravity;
        private double porosity;
        private double absorption = 0.0007;
        private double emissivity = 0.00001;

        /// <summary>
        /// Resolution starts at 0 explicitly, unlike meshOrder, which relies on the default value.
        /// </summary>
        private int resolution = 0;
        private int meshOrder;
        private int innerCount = 2;
        private int outerCount = 2;

        /// <summary>
        /// When true, the exporter also collects canopy breps as source surfaces, and they appear
        /// as the extra result surfaces.
        /// </summary>
        private bool isSymmetric;
        /// <summary>
        /// Null or empty means the exporter searches for the executable in its fallback locations.
        /// </summary>
        private string executablePath;
        /// <summary>
        /// Null or empty makes the exporter use a folder under the system temp path, named by the
        /// model name.
        /// </summary>
        private string workingDirectory;
        /// <summary>
        /// Used as the base name for the input file and for result files, and as the temp subfolder
        /// name, so changing it between Export calls separates their files.
        /// </summary>
        private string modelName = StringTable2.GetString398();
        /// <summary>
        /// The full path of the layer that BakeToDocument finds or creates for result objects.
        /// </summary>
        private string layerFullPath = StringTable2.GetString399();
        private int reportInterval = 50;
        private double scale = 1.0;

        private BodyInput sourceBody;

        public BodyInput SourceBody() => sourceBody;
        public void SourceBody(BodyInput value) => sourceBody = value;

        /// <summary>
        /// The exporter copies this value into the result's RetryCount after loading surfaces.
        /// </summary>
        public int Samples() => samples;
        public void Samples(int value) => samples = value;
        public int MaxPoints() => maxPoints;
        public void MaxPoints(int value) => maxPoints = value;
        public double Tolerance() => tolerance;
        public void Tolerance(double value) => tolerance = value;
        public int SmoothingPasses() => smoothingPasses;
        public void SmoothingPasses(int value) => smoothingPasses = value;
        public int StartIndex() => startIndex;
        public void StartIndex(int value) => startIndex = value;
        public int RetryCount() => retryCount;
        public void RetryCount(int value) => retryCount = value;
        public int TimeoutSeconds() => timeoutSeconds;
        public void TimeoutSeconds(int value) => timeoutSeconds = value;
        public double MaxStress() => maxStress;
        public void MaxStress(double value) => maxStress = value;
        public double PoissonRatio() => poissonRatio;
        public void PoissonRatio(double value) => poissonRatio = value;
        public double ThermalExpansion() => thermalExpansion;
        public void ThermalExpansion(double value) => thermalExpansion = value;
        public double Damping() => damping;
        public void Damping(double value) => damping = value;
        public double Temperature() => temperature;
        public void Temperature(double value) => temperature = value;
        public double Friction() => friction;
        public void Friction(double value) => friction = value;
        public double HeatCapacity() => heatCapacity;
        public void HeatCapacity(double value) => heatCapacity = value;
        public double Viscosity() => viscosity;
        public void Viscosity(double value) => viscosity = value;
        public double Gravity() => gravity;
        public void Gravity(double value) => gravity = value;
        public double Porosity() => porosity;
        public void Porosity(double value) => porosity = value;
        public double Absorption() => absorption;
        public void Absorption(double value) => absorption = value;
        public double Emissivity() => emissivity;
        public void Emissivity(double value) => emissivity = value;
        public int Resolution() => resolution;
        public void Resolution(int value) => resolution = value;
        public int MeshOrder() => meshOrder;
        public void MeshOrder(int value) => meshOrder = value;
        public int InnerCount() => innerCount;
        public void InnerCount(int value) => innerCount = value;
        public int OuterCount() => outerCount;
        public void OuterCount(int value) => outerCount = value;

        public bool IsSymmetric() => isSymmetric;
        public void IsSymmetric(bool value) => isSymmetric = value;
        public string ExecutablePath() => executablePath;
        public void ExecutablePath(string value) => executablePath = value;
        public string WorkingDirectory() => workingDirectory;
        public void WorkingDirectory(string value) => workingDirectory = value;
        public string ModelName() => modelName;
        public void ModelName(string value) => modelName = value;
        public string LayerFullPath() => layerFullPath;
        public void LayerFullPath(string value) => layerFullPath = value;
        public int ReportInterval() => reportInterval;
        public void ReportInterval(int value) => reportInterval = value;
        public double Scale() => scale;
        public void Scale(double value) => scale = value;
    }
}
