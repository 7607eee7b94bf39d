// Stand-in for the POS for .NET SDK: the property holders that service objects fill in.
namespace Microsoft.PointOfService.ControlBase
{
    public class CommonProperties
    {
        public ControlState State { get; set; }

        public string DeviceDescription { get; set; }
    }

    public class CheckScannerProperties : CommonProperties
    {
        public bool CapAutoContrast { get; set; }
        public bool CapAutoGenerateFileId { get; set; }
        public bool CapAutoGenerateImageTagData { get; set; }
        public bool CapAutoSize { get; set; }
        public CheckColors CapColor { get; set; }
        public bool CapConcurrentMicr { get; set; }
        public bool CapContrast { get; set; }
        public bool CapDefineCropArea { get; set; }
        public CheckImageFormats CapImageFormat { get; set; }
        public bool CapImageTagData { get; set; }
        public bool CapMicrDevice { get; set; }
        public bool CapStoreImageFiles { get; set; }
        public bool CapValidationDevice { get; set; }
        public CheckColors Color { get; set; }
        public bool ConcurrentMicr { get; set; }
        public int DocumentHeight { get; set; }
        public int DocumentWidth { get; set; }
        public string FileId { get; set; }
        public int FileIndex { get; set; }
        public ImageMemoryStatus ImageMemoryStatus { get; set; }
        public string ImageTagData { get; set; }
        public MapMode MapMode { get; set; }
        public int MaxCropAreas { get; set; }
        public int Quality { get; set; }
        public int[] QualityList { get; set; }
        public int RemainingImagesEstimate { get; set; }
    }
}
