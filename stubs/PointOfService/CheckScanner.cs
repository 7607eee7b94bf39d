// Stand-in for the POS for .NET SDK: the base class of check scanner (cheque image) service objects.
using System;
using System.Drawing;
using Microsoft.PointOfService.ControlBase;

namespace Microsoft.PointOfService
{
    [Flags]
    public enum CheckColors { Mono = 1 }

    [Flags]
    public enum CheckImageFormats { Tiff = 8 }

    public enum ImageMemoryStatus { Empty, Ok, Full }

    public enum MapMode { Dots }

    public enum CheckImageLocate { FileIndex }

    public enum CheckImageClear { FileIndex, All }
}

namespace Microsoft.PointOfService.BaseServiceObjects
{
    public class CheckScannerImage
    {
        /// <summary>Only the image itself is kept; the host has no file id or tag data store.</summary>
        public CheckScannerImage(Bitmap image, string fileId, int fileIndex, string imageTagData)
        {
            Image = image;
        }

        public Bitmap Image { get; private set; }
    }

    public abstract class CheckScannerBase : PosCommon
    {
        private Bitmap scannedImage;

        protected CheckScannerBase()
        {
            CommonProperties = Properties = new CheckScannerProperties();
        }

        protected CheckScannerProperties Properties { get; private set; }

        public Bitmap ImageData { get; private set; }

        public int FileIndex
        {
            get { return Properties.FileIndex; }
            set
            {
                VerifyState(false, false);
                Properties.FileIndex = value;
            }
        }

        public int RemainingImagesEstimate { get { return Properties.RemainingImagesEstimate; } }

        public ImageMemoryStatus ImageMemoryStatus { get { return Properties.ImageMemoryStatus; } }

        public virtual void BeginInsertion(int timeout)
        {
            VerifyState(true, true);
            BeginInsertionImpl(timeout);
        }

        /// <summary>A finished insertion takes the cheque's image and tells the application with a data event.</summary>
        public virtual void EndInsertion()
        {
            VerifyState(true, true);
            if (EndInsertionImpl())
            {
                scannedImage = ScanCheck();
                QueueEvent(new DataEventArgs(0));
            }
        }

        public virtual void BeginRemoval(int timeout)
        {
            VerifyState(true, true);
            BeginRemovalImpl(timeout);
        }

        public virtual void EndRemoval()
        {
            VerifyState(true, true);
            EndRemovalImpl();
        }

        public abstract void StoreImage(int cropAreaId);

        /// <summary>
        /// The crop area id is ignored, and the image from the last insertion is returned whole,
        /// unlike UPOS, where the crop area id picks which cropped area is returned.
        /// </summary>
        public void RetrieveImage(int cropAreaId)
        {
            VerifyState(true, true);
            ImageData = scannedImage;
        }

        public void RetrieveMemory(CheckImageLocate by)
        {
            VerifyState(true, true);
            ImageData = RetrieveMemoryImpl(by).Image;
        }

        public void ClearImage(CheckImageClear by)
        {
            VerifyState(true, true);
            if (!ClearImageImpl(by))
                throw new PosControlException("No image was cleared.", ErrorCode.Failure);
        }

        protected abstract void BeginInsertionImpl(int timeout);

        protected abstract bool EndInsertionImpl();

        protected abstract void BeginRemovalImpl(int timeout);

        protected abstract bool EndRemovalImpl();

        protected abstract Bitmap ScanCheck();

        protected abstract CheckScannerImage RetrieveMemoryImpl(CheckImageLocate by);

        protected abstract bool ClearImageImpl(CheckImageClear by);
    }
}
