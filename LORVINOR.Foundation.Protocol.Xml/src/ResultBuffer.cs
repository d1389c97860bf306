using System;
using System.Collections.Generic;
using System.Drawing;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
        /// This class represents a buffer for result images and result data
        /// </summary>
    public class ResultBuffer
    {
        /// <summary>
        /// size of the buffer
        /// </summary>
        const int _bufferSize = 10;

        #region Variabels

        /// <summary>
        /// buffer list for results
        /// </summary>
        SortedList<UInt32, ResultBufferElement> _bufferList = new SortedList<UInt32, ResultBufferElement>(_bufferSize);

        /// <summary>
        /// counter of buffer elements
        /// </summary>
        Int32 _positionCounter;

        /// <summary>
        /// object for control of access
        /// </summary>
        private Object _bufferListProtection = new Object();

        #endregion

        #region Add elements to the buffer

        /// <summary>
        /// Adds an result image to the list with the specified frame counter. If
        /// an image with the same frame counter exists, it is overwritten.
        /// If the array size exceeds, the first element is removed.
        /// </summary>
        /// <param name="frameCounter">frame counter of the result image</param>
        /// <param name="image">result image</param>
        public void addImage(UInt32 frameCounter, Bitmap image)
        {
            // Creates the frame entry first, and may evict the oldest frame, so the indexer below
            // always finds the key. setBuffer runs inside the same (reentrant) lock, so no other
            // thread can evict this frame before the image is stored.
            lock (_bufferListProtection)
            {
                setBuffer(frameCounter);

                // Replaces any earlier image for this frame; the previous Bitmap is dropped
                // without being disposed here.
                _bufferList[frameCounter].ResultImage = image;
            }
        }

        /// <summary>
        /// Adds a result element to the list with the specified frame counter. If
        /// the frame list does not exist, a new list is created.
        /// If the array size exceeds, the first element is removed.
        /// </summary>
        /// <param name="frameCounter">frame counter of the result</param>
        /// <param name="result">result</param>
        public void addResult(UInt32 frameCounter, ElementResult result)
        {
            lock (_bufferListProtection)
            {
                setBuffer(frameCounter);

                // Results are keyed as ConfigId, a backslash, then ParameterId, e.g. "3\Width".
                // getResult and existsResult expect an id in this same form.
                if (_bufferList[frameCounter].ResultElements.ContainsKey(result.ConfigId + @"\" + result.ParameterId))
                {
                    // A second result with the same key in the same frame replaces the first
                    // rather than throwing.
                    _bufferList[frameCounter].ResultElements[result.ConfigId + @"\" + result.ParameterId] = result;
                }
                else
                {
                    _bufferList[frameCounter].ResultElements.Add(result.ConfigId + @"\" + result.ParameterId, result);
                }
            }
        }

        /// <summary>
        /// Adds a shape to the list with the specified frame counter. If
        /// the frame list does not exist, a new list is created.
        /// If the array size exceeds, the first element is removed.
        /// </summary>
        /// <param name="frameCounter">frame counter of the shape</param>
        /// <param name="shape">shape</param>
        public void addShape(UInt32 frameCounter, ElementShapeBase shape)
        {
            lock (_bufferListProtection)
            {
                setBuffer(frameCounter);

                // Shapes are keyed only by their Id, so a later shape with the same Id in the same
                // frame replaces the earlier one.
                if (_bufferList[frameCounter].ShapeElements.ContainsKey(shape.Id))
                {
                    _bufferList[frameCounter].ShapeElements[shape.Id] = shape;
                }
                else
                {
                    _bufferList[frameCounter].ShapeElements.Add(shape.Id, shape);
                }
            }
        }

        /// <summary>
        /// Checks if the buffer is already complete. If not, the buffer element with the specified frame counter is created.
        /// If the number of elements in the buffer exceeds, the buffer element with the lowest index is removed.
        /// </summary>
        /// <param name="frameCounter">Frame counter as index for the buffer element.</param>
        private void setBuffer(UInt32 frameCounter)
        {
            lock (_bufferListProtection)
            {
                if (!_bufferList.ContainsKey(frameCounter))
                {
                    // _positionCounter counts up to _bufferSize and then stays there, so from the
                    // eleventh distinct frame on, every new frame evicts one entry.
                    if (_positionCounter == _bufferSize)
                    {
                        // Index 0 of the SortedList is the smallest frame counter, not the oldest
                        // insertion. After the UInt32 counter wraps to 0, a new low frame is added
                        // and the high ones are evicted first. If a frame arrives that is lower
                        // than all ten held, it is added and then dropped first.
                        _bufferList.RemoveAt(0);
                    }
                    else
                    {
                        _positionCounter++;
                    }
                    // Evicting before adding keeps the list at ten entries at most.
                    _bufferList.Add(frameCounter, new ResultBufferElement());
                }
            }
        }

        #endregion
        #region Get elements from the buffer

        /// <summary>
        /// Get a result image for the specified frame counter
        /// </summary>
        /// <param name="frameCounter">frame counter of the result image that should be returned</param>
        /// <returns>result image with the specified frame counter; null if frame counter does not exist</returns>
        public Bitmap getImage(UInt32 frameCounter)
        {
            Bitmap result = null;

            lock (_bufferListProtection)
            {
                if (_bufferList.ContainsKey(frameCounter))
                {
                    // Returns the same Bitmap that is stored, so a caller that disposes it also
                    // invalidates the buffered image.
                    result = _bufferList[frameCounter].ResultImage;
                }
            }

            return result;
        }

        /// <summary>
        /// Get the value of a result element for the specified frame counter and id
        /// </summary>
        /// <param name="frameCounter">frame counter of the result element that should be returned</param>
        /// <param name="id">id of the result element that should be returned</param>
        /// <returns>value of the result element with the specified frame counter and id; empty string if frame counter or id do not exist</returns>
        public String getResult(UInt32 frameCounter, String id)
        {
            String result = String.Empty;

            lock (_bufferListProtection)
            {
                if (_bufferList.ContainsKey(frameCounter) &&
                    _bufferList[frameCounter].ResultElements.ContainsKey(id))
                {
                    // Returns only the Value string. An empty string can also mean a result that
                    // exists with an empty value; use existsResult to tell the two apart.
                    result = _bufferList[frameCounter].ResultElements[id].Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Get all result elements for the specified frame counter
        /// </summary>
        /// <param name="frameCounter">frame counter of the result element that should be returned</param>
        /// <returns>result elements with the specified frame counter; empty list if the frame counter does not exist</returns>
        public IList<ElementResult> getResultList(UInt32 frameCounter)
        {
            IList<ElementResult> result = new List<ElementResult>();

            lock (_bufferListProtection)
            {
                if (_bufferList.ContainsKey(frameCounter))
                {
                    // Returns a copy of the inner SortedList's values taken under the lock, so
                    // later adds to the same frame do not show through it.
                    result = new List<ElementResult>(_bufferList[frameCounter].ResultElements.Values);
                }
            }

            return result;
        }

        /// <summary>
        /// Check if result element for the specified frame counter and id exists
        /// </summary>
        /// <param name="frameCounter">frame counter of the result element</param>
        /// <param name="id">id of the result element</param>
        /// <returns>true, if result element with the specified frame counter and id exists; false if frame counter or id do not exist</returns>
        public Boolean existsResult(UInt32 frameCounter, String id)
        {
            Boolean result = false;

            lock (_bufferListProtection)
            {
                result = _bufferList.ContainsKey(frameCounter) &&
                         _bufferList[frameCounter].ResultElements.ContainsKey(id);
            }

            return result;
        }

        /// <summary>
        /// Get all shape elements for the specified frame counter
        /// </summary>
        /// <param name="frameCounter">frame counter of the shape element that should be returned</param>
        /// <returns>shape elements with the specified frame counter; empty list if the frame counter does not exist</returns>
        public IList<ElementShapeBase> getShapes(UInt32 frameCounter)
        {
            IList<ElementShapeBase> result = new List<ElementShapeBase>();

            lock (_bufferListProtection)
            {
                if (_bufferList.ContainsKey(frameCounter))
                {
                    // Copy of the frame's shapes taken under the lock, as with getResultList.
                    result = new List<ElementShapeBase>(_bufferList[frameCounter].ShapeElements.Values);
                }
            }

            return result;
        }

        #endregion
    }

    /// <summary>
    /// This class represents one element of the result buffer
    /// It contains an result image and a list of result elements for one frame point
    /// </summary>
    class ResultBufferElement
    {
        #region variables

        /// <summary>
        /// Null until addImage is called for this frame, because addResult or addShape can create
        /// the frame first.
        /// </summary>
        Bitmap _resultImage;

        /// <summary>
        /// Keyed by ConfigId and ParameterId joined with a backslash, so values enumerate in
        /// ordinal-sorted key order.
        /// </summary>
        SortedList<String, ElementResult> _resultElements = new SortedList<String,ElementResult>();

        SortedList<String, ElementShapeBase> _shapeElements = new SortedList<String, ElementShapeBase>();

        #endregion

        #region getter and setter

        public Bitmap ResultImage
        {
            get { return _resultImage; }
            set { _resultImage = value; }
        }

        public SortedList<String, ElementResult> ResultElements
        {
            get { return _resultElements; }
            set { _resultElements = value; }
        }

        public SortedList<String, ElementShapeBase> ShapeElements
        {
            get { return _shapeElements; }
            set { _shapeElements = value; }
        }

        #endregion
    }
}
