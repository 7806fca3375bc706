using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Muxer.AvcCorrector
{
    /// <summary>
    /// Allows performing a correction of stream fully conforming to H.264-specifications.
    /// </summary>
    class Avc : IDisposable
    {
        /// <summary>
        /// Designates a delegate to events for notification of progress.
        /// </summary>
        public delegate void OnProgressDelegate(int value, out bool abort);

        /// <summary>
        /// Event for notification of progress.
        /// </summary>
        public OnProgressDelegate progress = null; 

        /// <summary>
        /// Calls event for notification of progress.
        /// </summary>
        private void OnProgress(int value, out bool abort)
        {
            // The out parameter must be assigned on every path, so abort starts false. With no
            // subscriber attached, the pass therefore never aborts through this method.
            abort = false;
            if (progress != null)
            {
                // The subscriber gets a position in megabytes, the same scale as MaxProgress, and
                // can set abort to true to make Load stop after the current GOP.
                progress(value, out abort);
            }
        }

        /// <summary>
        /// Points to source stream file name.
        /// </summary>
        protected string FileName;
        /// <summary>
        /// Points to source stream file handler.
        /// </summary>
        protected FileStream InFileStream;
        /// <summary>
        /// Used to open source stream file as buffered i/o stream.
        /// </summary>
        protected BufferedStream InFile;

        /// <summary>
        /// Returns number of megabytes in source stream.
        /// </summary>
        public int MaxProgress()
        {
            // Shifting right by 20 divides by 1,048,576, so a 5,242,880-byte file gives 5, and a
            // file under one megabyte gives 0. Load reports progress with the same shift applied
            // to the read position, so progress values run from 0 up to this number.
            return (int)(InFile.Length >> 20);
        }

        /// <summary>
        /// Initializes a new instance of the Avc.
        /// </summary>
        /// <param name="FileName">Source stream file name.</param>
        public Avc(string FileName)
        {
            // The name is kept only for reference; every read goes through InFile.
            this.FileName = FileName;
            // FileShare.None holds the file exclusively, so other opens of it fail until the
            // handle is closed by Dispose or by Load.
            InFileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.None);
            // The 64 KB buffer matters because GOPsMaker.FillBuffer pulls the source one byte at a
            // time with ReadByte, and unbuffered that would mean one file read per byte.
            InFile = new BufferedStream(InFileStream, 65536);
        }

        /// <summary>
        /// Method to implement IDisposable.
        /// </summary>
        public void Dispose()
        {
            // Load closes InFile in its finally block when a pass ends, so by the time Dispose
            // runs the wrapper is usually closed already. Here the wrapper is closed before the
            // FileStream it wraps.
            InFile.Close();
            InFileStream.Close();
        }

        /// <summary>
        /// Performs the correction of source file and saves it as outFileName.
        /// </summary>
        /// <param name="outFileName">Returned stream file name.</param>
        /// <param name="forSPI">Corrects HRD to satisfy SVP clients.</param>
        public void Correct(string outFileName, bool forSPI)
        {
            // A new video_sequence per call starts with fresh frame-rate and GOP state. InFile,
            // however, is closed by Load when the pass ends, so one Avc instance serves a single
            // Correct or NeedCorrect call.
            video_sequence seqData = new video_sequence();
            // Progress from Load goes through Avc.OnProgress, which supplies the default abort
            // value when no handler is attached.
            seqData.progress = OnProgress;
            // FileMode.Create truncates an existing file of that name, so a failed or aborted pass
            // leaves a partial output file.
            FileStream OutFileStream = new FileStream(outFileName, FileMode.Create, FileAccess.Write, FileShare.None);
            BufferedStream OutFile = new BufferedStream(OutFileStream, 65536);
            // GopsCount -1 processes every GOP. correctInAnyCase true makes ParseRbspes write the
            // rebuilt bytes for every frame, not only for frames flagged as needing correction.
            // The needCorrect result is discarded here.
            seqData.Load(InFile, OutFile, -1, out _, true, forSPI);
            OutFileStream.Close();
        }

        /// <summary>
        /// Checks the stream whether need to correct the stream so as to meet his HRD.
        /// </summary>
        /// <param name="forSPI">Corrects HRD to satisfy SVP clients.</param>
        /// <returns>True if need to correct the stream so as to meet his HRD, else false.</returns>
        public bool NeedCorrect(bool forSPI)
        {
            // Uses the same Load pass as Correct but with no output stream, so it only parses and
            // compares timestamps.
            video_sequence seqData = new video_sequence();
            seqData.progress = OnProgress;
            bool needCorrect;
            // A null output stream selects the check-only path in Load. That path stops at the
            // first GOP flagged for correction or, when forSPI is false, at the first decode
            // timestamp that does not increase. correctInAnyCase false keeps frames that need no
            // correction on their original bytes.
            seqData.Load(InFile, null, -1, out needCorrect, false, forSPI);
            return needCorrect;
        }

        /// <summary>
        /// A chunk of AVC stream that can be played independently from other chunks.
        /// </summary>
        class video_sequence
        {
            /// <summary>
            /// Initial point of PTS and DTS.
            /// </summary>
            private const long 
                zero_frame_TS = 131070;

            /// <summary>
            /// Event for notification of progress.
            /// </summary>
            public OnProgressDelegate progress;

            /// <summary>
            /// Rewrites the stream even if it already meets its HRD.
            /// </summary>
            private bool correctInAnyCase;

            /// <summary>
            /// Number of 90 kHz ticks per frame order unit (multiplied by FrameRateDivisor).
            /// </summary>
            private long FrameRateMultiplier;

            /// <summary>
            /// Time scale of the stream.
            /// </summary>
            private long FrameRateDivisor;

            /// <summary>
            /// Presentation index of the first frame.
            /// </summary>
            private long first_frame_order;

            /// <summary>
            /// Presents if the timing parameters were taken from the first GOP.
            /// </summary>
            private bool firstTimeParametersSet;

            /// <summary>
            /// Converts a frame order index into a 90 kHz time stamp.
            /// </summary>
            private ulong CalculateTS(long frame_order)
            {
                // Index differences are in field units, two per frame. With num_units_in_tick 1001
                // and time_scale 48000, FrameRateMultiplier is 90,090,000. A frame two units after
                // the first gives 2 × 90,090,000 / 48000 = 3753 (integer division drops .75), plus
                // zero_frame_TS, which makes 134,823. Multiplying before dividing keeps that
                // precision. The division by FrameRateDivisor requires a nonzero time_scale.
                return (ulong)((frame_order - first_frame_order) * FrameRateMultiplier / FrameRateDivisor + zero_frame_TS);
            }

            /// <summary>
            /// Returns an element count read from the stream after checking that the rest of the unit can hold it,
            /// since every element takes at least one bit.
            /// </summary>
            private static ulong CheckedCount(BitArrayReader bitReader, ulong count)
            {
                // Counts the bits not yet consumed: total bits minus the whole bytes read times
                // eight minus the bits used in the current byte. For a 10-byte buffer at bufferPos
                // 3 with 5 extra bits, that is 80 − 29 = 51, so a count of 60 throws while 51
                // passes.
                long remainingBits = (long)bitReader.buffer.Length * 8 - ((long)bitReader.bufferPos * 8 + bitReader.bufferPosAdditional);
                // Every counted element takes at least one bit, so a count above the remaining
                // bits cannot be valid. Rejecting it keeps a corrupted ue value of billions from
                // sizing an array. A negative remainder means the reader is already past the end.
                if (remainingBits < 0 || count > (ulong)remainingBits)
                {
                    throw new InvalidDataException("Element count exceeds the size of the NAL unit.");
                }
                return count;
            }

            /// <summary>
            /// Reads the stream GOP by GOP, writing the corrected GOPs or checking whether a correction is needed.
            /// </summary>
            /// <param name="bsr">Source stream.</param>
            /// <param name="outBs">Returned stream, or null to check the stream only.</param>
            /// <param name="GopsCount">Number of GOPs to process, -1 for all.</param>
            /// <param name="needCorrect">True if the stream needs to be corrected.</param>
            /// <param name="correctInAnyCase">Rewrites the stream even if it already meets its HRD.</param>
            /// <param name="forSPI">Corrects HRD to satisfy SVP clients.</param>
            public void Load(BufferedStream bsr, BufferedStream outBs, int GopsCount, out bool needCorrect, bool correctInAnyCase, bool forSPI)
            {
                // The flag is kept on the instance for this pass. GOPsMaker receives the same
                // value in its constructor and applies it to each frame.
                this.correctInAnyCase = correctInAnyCase;
                long gopsLoaded = 0;
                // needCorrect starts false and only ever turns true through the ORs below.
                needCorrect = false;
                // Zero means no previous frame yet. CalculateTS adds zero_frame_TS, so it does not
                // return zero for non-negative index offsets, and zero is free to act as this
                // marker.
                ulong prevDts = 0;
                ulong dts;
                // One GOPsMaker serves the whole pass because it keeps the read-ahead frame, the
                // decode counters and the computed HRD delay between GOPs.
                GOPsMaker gopsMaker = new GOPsMaker(bsr, correctInAnyCase);
                try
                {
                    do
                    {
                        bool not_finish;
                        // GetNextGOP returns null together with not_finish false when it dropped a
                        // defective or truncated final GOP. The null check skips the body and the
                        // break test below ends the loop.
                        frame_info[] frames = gopsMaker.GetNextGOP(out not_finish, forSPI);
                        if (frames != null)
                        {
                            // Timing comes from the first frame of the first GOP that returns
                            // frames. Later SPS changes do not change the timestamp scale. This
                            // needs that frame's SPS to carry VUI, because vui_parameter is read
                            // without a null check.
                            if (!firstTimeParametersSet)
                            {
                                // One tick of the stream clock in 90 kHz units, still scaled by
                                // time_scale. A num_units_in_tick of 1001 gives 90,090,000. The
                                // multiplication is done in uint arithmetic before widening to
                                // long, so its product must fit in 32 bits.
                                FrameRateMultiplier = frames[0].seq_parameter_set.vui_parameter.num_units_in_tick * 90000u;
                                FrameRateDivisor = frames[0].seq_parameter_set.vui_parameter.time_scale;
                                // This frame's presentation index is the origin. CalculateTS
                                // subtracts it and adds zero_frame_TS, so this frame maps to
                                // exactly zero_frame_TS.
                                first_frame_order = frames[0].p_index;
                                firstTimeParametersSet = true;
                            }
                            // Only the first frame's flag is read. ParseRbspes derives it from the
                            // VUI or SPS in effect, which covers the whole GOP.
                            needCorrect = needCorrect | frames[0].needCorrect;
                            if (outBs != null)
                            {
                                foreach (frame_info frame in frames)
                                {
                                    // correctedArray is either the rebuilt bytes or the frame's
                                    // original bytes. ParseRbspes chooses between them from
                                    // needCorrect and correctInAnyCase, so this loop writes every
                                    // frame in order either way.
                                    outBs.Write(frame.correctedArray, 0, frame.correctedArray.Length);
                                }
                            }
                            else
                            {
                                foreach (frame_info frame in frames)
                                {
                                    // Frames arrive in decode order, so each DTS should be larger
                                    // than the last. A DTS equal to or below the previous one
                                    // marks the stream as needing correction.
                                    dts = CalculateTS(frame.d_index);
                                    // The presentation timestamp is computed but not kept or
                                    // compared.
                                    CalculateTS(frame.p_index);
                                    if (prevDts != 0 && !forSPI)
                                    {
                                        // ORing keeps needCorrect true once set. forSPI skips this
                                        // ordering check, so in that mode only the parameter-set
                                        // test decides.
                                        needCorrect = needCorrect | prevDts >= dts;
                                    }
                                    // Carried across GOPs, so the check also catches a DTS that
                                    // drops at a GOP boundary.
                                    prevDts = dts;
                                }
                            }
                            bool abort;
                            if (progress != null)
                            {
                                // The shift turns the read position into megabytes, matching
                                // Avc.MaxProgress. The position is that of the underlying read, so
                                // it can run ahead of the frames returned by up to one read-ahead
                                // access unit.
                                progress((int)(bsr.Position >> 20), out abort);
                                if (abort)
                                {
                                    // Returning inside the try still runs the finally block, so
                                    // both streams are closed on abort. needCorrect keeps whatever
                                    // value it had reached, and a partial output file stays on
                                    // disk.
                                    return;
                                }
                            }
                            // Pumps the Windows Forms message queue so that a window driving this
                            // loop on the UI thread keeps painting and accepting an abort between
                            // GOPs.
                            Application.DoEvents();
                            gopsLoaded++;
                            // -1 means no limit and is never decremented, so only a positive limit
                            // can reach the loop's exit condition.
                            if (GopsCount != -1)
                            {
                                GopsCount--;
                            }
                        }
                        // Besides the end of the stream, check-only mode stops at the first GOP
                        // that needs correction, since the answer cannot change after that. The
                        // AND binds tighter than the OR.
                        if (!not_finish || needCorrect && outBs == null)
                        {
                            break;
                        }
                    }
                    while (GopsCount == -1 || GopsCount > 0);
                }
                finally
                {
                    // Closes the source that Avc opened, so Avc.Dispose later closes an already
                    // closed stream.
                    bsr.Close();
                    if (outBs != null)
                    {
                        // Closing the buffered output flushes what Load wrote. Avc.Correct then
                        // closes the FileStream beneath it.
                        outBs.Close();
                    }
                }
            }

            /// <summary>
            /// Time is represented in frames (n_frames is a multiple of two).
            /// </summary>
            public class TimeWithFrames
            {
                private byte _hours;
                public byte hours
                {
                    get
                    {
                        return _hours;
                    }
                    set
                    {
                        _hours = value;
                    }
                }

                private byte _minutes;
                public byte minutes
                {
                    get
                    {
                        return _minutes;
                    }
                    set
                    {
                        _minutes = value;
                    }
                }

                private byte _seconds;
                public byte seconds
                {
                    get
                    {
                        return _seconds;
                    }
                    set
                    {
                        _seconds = value;
                    }
                }

                private byte _frames;
                public byte frames
                {
                    get
                    {
                        return _frames;
                    }
                    set
                    {
                        _frames = value;
                    }
                }

                /// <summary>
                /// Leaves all four fields at zero. frame_info.time returns such an instance when a
                /// frame has no clock timestamp.
                /// </summary>
                public TimeWithFrames()
                {
                }

                public TimeWithFrames(byte hours, byte minutes, byte seconds, byte frames)
                {
                    this.hours = hours;
                    this.minutes = minutes;
                    this.seconds = seconds;
                    this.frames = frames;
                }

                public override string ToString()
                {
                    // Each field is formatted with at least two digits: hours 1, minutes 2,
                    // seconds 3, frames 4 gives 01:02:03:04. A byte above 99 prints with three
                    // digits.
                    return hours.ToString("00") + ":" + minutes.ToString("00") + ":" + seconds.ToString("00") + ":" + frames.ToString("00");
                }
            }

            /// <summary>
            /// Base abstract class for all RBSPs.
            /// </summary>
            public abstract class rbsp
            {
                /// <summary>
                /// Initializes all members.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP.</param>
                public abstract void Load(nal_unit unit);
                /// <summary>
                /// Initializes a new instance of the rbsp.
                /// </summary>
                public rbsp()
                {
                }
                /// <summary>
                /// Initializes a new instance of the rbsp with <see cref="nal_unit"/> specified.
                /// </summary>
                public rbsp(nal_unit unit)
                {
                    // The derived override runs during base construction. Derived field
                    // initializers have already run by then, but the derived constructor body has
                    // not, so a Load override must not depend on anything that body sets.
                    Load(unit);
                }
            }

            /// <summary>
            /// Selects the slice types which codes the picture of this access unit can be represented.
            /// </summary>
            private class access_unit_delimiter_rbsp : rbsp
            {
                /// <summary>
                /// Index into Table 
                /// primary_pic_type Slice_type values 
                /// </summary>
                public byte primary_pic_type = 0;

                /// <summary>
                /// Initializes a new instance of the access_unit_delimiter_rbsp with specified <see cref="nal_unit"/>.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public access_unit_delimiter_rbsp(nal_unit unit)
                    : base(unit)
                {
                }

                /// <summary>
                /// Initializes a new instance of the access_unit_delimiter_rbsp with specified <see cref="primary_pic_type"/>.
                /// </summary>
                /// <param name="primary_pic_type">Index into Table primary_pic_type Slice_type values</param>
                public access_unit_delimiter_rbsp(byte primary_pic_type)
                {
                    // Builds a delimiter without parsing, for access units that have none.
                    // slice_header.ToAccessUnitDelimiterRbsp uses this constructor.
                    this.primary_pic_type = primary_pic_type;
                }

                /// <summary>
                /// Initializes all members and calculates their values.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public override void Load(nal_unit unit)
                {
                    // The first three payload bits hold primary_pic_type. GOPsMaker.GetFrameType
                    // reads the same bits directly as buffer[0] >> 5, without building this
                    // object.
                    primary_pic_type = (byte)unit.bitReader.GetBits(3);
                }
            }
            
            /// <summary>
            /// Supplies parameters some distinct picture of this access unit.
            /// </summary>
            private class slice_header
            {
                /// <summary>
                /// sequence parameter set
                /// </summary>
                public seq_parameter_set_rbsp seq_parameter_set;

                /// <summary>
                /// Specifies the address of the first macroblock in the slice.
                /// </summary>
                public ulong first_mb_in_slice;

                /// <summary>
                /// Specifies the coding type of the slice.
                /// </summary>
                public ulong slice_type;
                
                /// <summary>
                /// Identifies the picture parameter set that is referred to by the slice header.
                /// </summary>
                public ulong pic_parameter_set_id;

                /// <summary>
                /// Specifies the colour plane associated with the current slice RBSP.
                /// </summary>
                public byte colour_plane_id;

                /// <summary>
                /// specifies the value of frame_num for all slice headers.
                /// </summary>
                public ulong frame_num;

                /// <summary>
                /// Determines whether the slice is a slice of a frame or a slice of a field.
                /// </summary>
                public bool field_pic_flag;

                /// <summary>
                /// Initializes a new instance of the slice_header with specified <see cref="nal_unit"/>.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP.</param>
                /// <param name="seq_parameter_set">Sequence parameter set.</param>
                public slice_header(nal_unit unit, seq_parameter_set_rbsp seq_parameter_set)
                {
                    // Parsing happens at construction. The caller passes the SPS that is in
                    // effect, or null to get only the first three fields.
                    Load(unit, seq_parameter_set);
                }

                /// <summary>
                /// Initializes all members and calculates their values.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP.</param>
                /// <param name="seq_parameter_set">Sequence parameter set.</param>
                public void Load(nal_unit unit, seq_parameter_set_rbsp seq_parameter_set)
                {
                    // For NAL types 16 and 20 the first 24 payload bits are skipped before
                    // first_mb_in_slice is read.
                    if (unit.nal_unit_type == 16 || unit.nal_unit_type == 20)
                    {
                        unit.bitReader.GetBits(24);
                    }
                    // The SPS is stored even when null, so a header parsed without one stays
                    // marked that way.
                    this.seq_parameter_set = seq_parameter_set;
                    first_mb_in_slice = unit.bitReader.GetUe();
                    slice_type = unit.bitReader.GetUe();
                    pic_parameter_set_id = unit.bitReader.GetUe();
                    // With no SPS, the widths of the following fields are unknown, so only
                    // first_mb_in_slice, slice_type and pic_parameter_set_id are read.
                    // GetFrameType relies on this to get slice_type alone. The remaining fields
                    // stay zero or false.
                    if (seq_parameter_set == null)
                        return;
                    // colour_plane_id is read only when this flag, which the SPS parses for
                    // chroma_format_idc 3, is set.
                    if (seq_parameter_set.residual_colour_transform_flag)
                    {
                        colour_plane_id = (byte)unit.bitReader.GetBits(2);
                    }
                    // frame_num has log2_max_frame_num_minus4 + 4 bits, so 0 gives a 4-bit field
                    // and 12 gives a 16-bit field.
                    frame_num = unit.bitReader.GetBits((byte)(seq_parameter_set.log2_max_frame_num_minus4 + 4));
                    if (!seq_parameter_set.frame_mbs_only_flag)
                    {
                        // field_pic_flag exists only when frame_mbs_only_flag is 0. Otherwise it
                        // stays false, and frame_info.pic_struct then treats the picture as a
                        // frame.
                        field_pic_flag = unit.bitReader.GetBits(1) == 1;
                    }
                }

                /// <summary>
                /// Converts the instance of slice_header to access_unit_delimiter_rbsp.
                /// </summary>
                public access_unit_delimiter_rbsp ToAccessUnitDelimiterRbsp()
                {
                    byte primary_pic_type = 0;
                    switch(slice_type)
                    {
                        case 2:
                        case 4:
                        case 7:
                        case 9:
                            primary_pic_type = 0;
                            break;
                        case 0:
                        case 3:
                        case 5:
                        case 8:
                            primary_pic_type = 1;
                            break;
                        case 1:
                        case 6:
                            primary_pic_type = 2;
                            break;
                    }
                    // Only the first slice's type is used, so an access unit mixing slice types
                    // gets the type of its first slice.
                    return new access_unit_delimiter_rbsp(primary_pic_type);
                }
            }
            
            /// <summary>
            /// Supplies parameters some distinct sequence.
            /// </summary>
            private class pic_parameter_set_rbsp : rbsp
            {
                /// <summary>
                /// Identifies the picture parameter set that is referred to by the slice header.
                /// </summary>
                public ulong pic_parameter_set_id;

                /// <summary>
                /// Referred to by the slice header.
                /// </summary>
                public ulong seq_parameter_set_id;
                
                /// <summary>
                /// Enables selection of a context-adaptive binary arithmetic coding scheme.
                /// </summary>
                public bool entropy_coding_mode_flag;

                /// <summary>
                /// If equal to 1, specifies that picture order count related syntax elements are present in the slice headers.
                /// </summary>
                public bool pic_order_present_flag;
                
                /// <summary>
                /// Specifies the number of slice groups minus 1.
                /// </summary>
                public ulong num_slice_groups_minus1;

                /// <summary>
                /// Specifies how slice group map units are mapped to slice groups.
                /// run_length_minus1[i] specifies a run mapped to slice group i.
                /// </summary>
                public ulong slice_group_map_type;
                /// <summary>
                /// Filled only for slice_group_map_type 0, one run per slice group.
                /// </summary>
                public ulong[] run_length_minus1 = null;

                /// <summary>
                /// Specify the location of the top-left and bottom-right corners of mapping unit rectangle in the image frame for slice group i.
                /// </summary>
                public ulong[] top_left = null;
                /// <summary>
                /// Paired with top_left for slice_group_map_type 2. Both are sized to the group
                /// count after checking it against the unit's remaining bits.
                /// </summary>
                public ulong[] bottom_right = null;
                public bool slice_group_change_direction_flag;
                public ulong slice_group_change_rate_minus1;
                /// <summary>
                /// Read only for slice_group_map_type 6, where it sizes slice_group_id.
                /// </summary>
                public ulong pic_size_in_map_units_minus1;
                public ulong[] slice_group_id = null;

                /// <summary>
                /// Specifies the default maximum reference index for reference picture list 0.
                /// </summary>
                public ulong num_ref_idx_l0_active_minus1;

                /// <summary>
                /// Specifies the default maximum reference index for reference picture list 1.
                /// </summary>
                public ulong num_ref_idx_l1_active_minus1;

                /// <summary>
                /// Indicates the method of weighted prediction.
                /// </summary>
                public bool weighted_pred_flag;
                
                /// <summary>
                /// Specifies the weighted prediction mode applied to B slices.
                /// </summary>
                public byte weighted_bipred_idc;
                
                /// <summary>
                /// Sets initial QPY minus 26.
                /// </summary>
                public long pic_init_qp_minus26;

                /// <summary>
                /// Sets initial QSY minus 26.
                /// </summary>
                public long pic_init_qs_minus26;
                
                /// <summary>
                /// Specify the offsets that shall be added to QP and QS for addressing the table of QPC values for the Cb chroma component.
                /// </summary>
                public long chroma_qp_index_offset;

                /// <summary>
                /// Specifies whether syntax elements controlling the deblocking filter are present in the slice header.
                /// </summary>
                public bool deblocking_filter_control_present_flag;

                /// <summary>
                /// Specifies that intra prediction uses only intra-coded neighbouring macroblocks.
                /// </summary>
                public bool constrained_intra_pred_flag;

                /// <summary>
                /// If equal to 1, specifies that redundant_pic_cnt is present(redundant_slice).
                /// </summary>
                public bool redundant_pic_cnt_present_flag;

                /// <summary>
                /// Initializes a new instance of the pic_parameter_set_rbsp with specified <see cref="nal_unit"/>.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public pic_parameter_set_rbsp(nal_unit unit)
                    : base(unit)
                {
                }

                /// <summary>
                /// Initializes all members and calculates their values.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public override void Load(nal_unit unit)
                {
                    // Fields are read in bitstream order. The ue and se values come from the
                    // unescaped payload, so they start right after the NAL header byte.
                    pic_parameter_set_id = unit.bitReader.GetUe();
                    seq_parameter_set_id = unit.bitReader.GetUe();
                    entropy_coding_mode_flag = unit.bitReader.GetBits(1) == 1;
                    pic_order_present_flag = unit.bitReader.GetBits(1) == 1;
                    // A value of zero means one slice group and no group map syntax, so parsing
                    // goes straight on to the reference index counts.
                    num_slice_groups_minus1 = unit.bitReader.GetUe();
                    if (num_slice_groups_minus1 > 0)
                    {
                        slice_group_map_type = unit.bitReader.GetUe();
                        // Each map type carries different fields. Type 1 and types not listed here
                        // carry none, so parsing continues with the reference indexes.
                        switch (slice_group_map_type)
                        {
                            case 0:
                                // The count is checked against the bits left in the unit before
                                // allocating, since each ue value takes at least one bit.
                                run_length_minus1 = new ulong[CheckedCount(unit.bitReader, num_slice_groups_minus1 + 1)];
                                for (ulong iGroup = 0; iGroup <= num_slice_groups_minus1; iGroup++)
                                {
                                    run_length_minus1[iGroup] = unit.bitReader.GetUe();
                                }
                                break;
                            case 2:
                                top_left = new ulong[CheckedCount(unit.bitReader, num_slice_groups_minus1 + 1)];
                                bottom_right = new ulong[num_slice_groups_minus1 + 1];
                                for (ulong iGroup = 0; iGroup < num_slice_groups_minus1; iGroup++)
                                {
                                    top_left[iGroup] = unit.bitReader.GetUe();
                                    bottom_right[iGroup] = unit.bitReader.GetUe();
                                }
                                break;
                            case 3:
                            case 4:
                            case 5:
                                slice_group_change_direction_flag = unit.bitReader.GetBits(1) == 1;
                                slice_group_change_rate_minus1 = unit.bitReader.GetUe();
                                break;
                            case 6:
                                pic_size_in_map_units_minus1 = unit.bitReader.GetUe();
                                byte numBitsPerSliceGroupId;
                                // The width of each slice group id is the base-2 logarithm of the
                                // group count, rounded up: 2 groups (num_slice_groups_minus1 1)
                                // give 1 bit, 3 or 4 give 2 bits, and 5 give 3 bits.
                                numBitsPerSliceGroupId = (byte)Math.Ceiling(Math.Log(num_slice_groups_minus1 + 1, 2));
                                // One id per map unit. pic_size_in_map_units_minus1 + 1 entries
                                // are checked against the remaining bits before allocating.
                                slice_group_id = new ulong[CheckedCount(unit.bitReader, pic_size_in_map_units_minus1 + 1)];
                                for (ulong i = 0; i <= pic_size_in_map_units_minus1; i++)
                                {
                                    slice_group_id[i] = unit.bitReader.GetBits(numBitsPerSliceGroupId);
                                }
                                break;
                        }
                    }
                    // These fields follow whatever slice group syntax was read, so the branch
                    // above must consume exactly the right bits for them to line up.
                    num_ref_idx_l0_active_minus1 = unit.bitReader.GetUe();
                    num_ref_idx_l1_active_minus1 = unit.bitReader.GetUe();
                    weighted_pred_flag = unit.bitReader.GetBits(1) == 1;
                    weighted_bipred_idc = (byte)unit.bitReader.GetBits(2);
                    // Signed values use se(v) coding, which GetSe decodes to negative numbers
                    // where needed.
                    pic_init_qp_minus26 = unit.bitReader.GetSe();
                    pic_init_qs_minus26 = unit.bitReader.GetSe();
                    chroma_qp_index_offset = unit.bitReader.GetSe();
                    deblocking_filter_control_present_flag = unit.bitReader.GetBits(1) == 1;
                    constrained_intra_pred_flag = unit.bitReader.GetBits(1) == 1;
                    redundant_pic_cnt_present_flag = unit.bitReader.GetBits(1) == 1;
                }
            }

            /// <summary>
            /// SPS contains data which is applied for sequence of pictures.
            /// </summary>
            public class seq_parameter_set_rbsp : rbsp
            {
                /// <summary>
                /// Specifies the profile.
                /// </summary>
                public byte profile_idc;

                /// <summary>
                /// If constraint_set0_flag is 1, slice data shall obey all constraints in Baseline and Constrained Baseline profile.
                /// If constraint_set0_flag is 0, all constraints apply as indicated elsewhere.
                /// </summary>
                public bool constraint_set0_flag;

                /// <summary>
                /// If constraint_set1_flag is 1, slice data shall obey all constraints in Main profile.
                /// If constraint_set1_flag is 0, all constraints apply as indicated elsewhere.
                /// </summary>
                public bool constraint_set1_flag;

                /// <summary>
                /// If constraint_set2_flag is 1, slice data shall obey all constraints in Extended profile.
                /// If constraint_set2_flag is 0, all constraints apply as indicated elsewhere.
                /// </summary>
                public bool constraint_set2_flag;

                /// <summary>
                /// With level_idc equal to 11 selects level 1b instead of level 1.1.
                /// </summary>
                public bool constraint_set3_flag;

                /// <summary>
                /// Specifies the level.
                /// </summary>
                public byte level_idc;

                /// <summary>
                /// Identifies the sequence parameter set that is referred to by the picture parameter set.
                /// </summary>
                public ulong seq_parameter_set_id;

                /// <summary>
                /// Specifies the chroma sampling relative to the luma sampling.
                /// </summary>
                public ulong chroma_format_idc;

                /// <summary>
                /// Present when chroma_format_idc is 3.
                /// </summary>
                public bool residual_colour_transform_flag;

                /// <summary>
                /// Specifies the bit depth of the samples of the luma array.
                /// </summary>
                public ulong bit_depth_luma_minus8;

                /// <summary>
                /// Specifies the bit depth of the samples of the chroma arrays.
                /// </summary>
                public ulong bit_depth_chroma_minus8;

                /// <summary>
                /// Specifies the transform bypass.
                /// </summary>
                public bool qpprime_y_zero_transform_bypass_flag;

                /// <summary>
                /// Specifies whether scaling lists are present in the sequence parameter set.
                /// </summary>
                public bool seq_scaling_matrix_present_flag;

                /// <summary>
                /// Specifies the scaling.
                /// </summary>
                public long[][] seq_scaling_matrix = new long[8][];

                /// <summary>
                /// specifies the value of the variable MaxFrameNum that is used in frame_num related derivations
                /// </summary>
                public ulong log2_max_frame_num_minus4;

                /// <summary>
                /// specifies the method to decode picture order count.
                /// </summary>
                public ulong pic_order_cnt_type;

                /// <summary>
                /// Specifies the value of the variable MaxPicOrderCntLsb that is used in the decoding process for picture order count.
                /// </summary>
                public ulong log2_max_pic_order_cnt_lsb_minus4;
                
                /// <summary>
                /// Specifies that the delta_pic_order_cnt[ 0 ] and delta_pic_order_cnt[ 1 ] fields are not present in the slice header and shall be inferred to be equal to 0.
                /// </summary>
                public bool delta_pic_order_always_zero_flag;

                /// <summary>
                /// Specifies the offset to be applied to the picture order count value for non-reference pictures
                /// </summary>
                public long offset_for_non_ref_pic;

                /// <summary>
                /// Specifies the offset to be applied to the bottom field picture order count value when decoding a frame.
                /// </summary>
                public long offset_for_top_to_bottom_field;
                
                /// <summary>
                /// Specifies the number of values of offset_for_ref_frame[i] that are specified in the sequence parameter set RBSP.
                /// </summary>
                public ulong num_ref_frames_in_pic_order_cnt_cycle;

                /// <summary>
                /// Specifies the offsets used in the decoding process for picture order count.
                /// </summary>
                public long[] offset_for_ref_frame = null;

                /// <summary>
                /// Specifies the maximum number of short-term and long-term reference frames, complementary reference field pairs, and non-paired reference fields.
                /// </summary>
                public ulong num_ref_frames;

                /// <summary>
                /// Specifies the allowed value of the frame_num syntax element of slices and the decoding process in case of an inferred gap between values of frame_num.
                /// </summary>
                public bool gaps_in_frame_num_value_allowed_flag;

                /// <summary>
                /// Specifies the width of each decoded picture in units of macroblocks.
                /// </summary>
                public ulong pic_width_in_mbs_minus1;

                /// <summary>
                /// Specifies the height in slice group map units of a decoded frame or field.
                /// </summary>
                public ulong pic_height_in_map_units_minus1;
                
                /// <summary>
                /// If frame_mbs_only_flag is 0, each coded picture of the sequence may either be a coded field or a coded frame.
                /// If frame_mbs_only_flag is 1, every coded picture of the sequence is a coded frame containing only frame macroblocks.
                /// </summary>
                public bool frame_mbs_only_flag;

                /// <summary>
                /// If frame_mbs_only_flag is 1, mb_adaptive_frame_field_flag is inferred to be equal to 0.
                /// </summary>
                public bool mb_adaptive_frame_field_flag;

                /// <summary>
                /// Specifies the method used in the derivation of luma motion vectors for direct prediction.
                /// </summary>
                public bool direct_8x8_inference_flag;

                /// <summary>
                /// Specifies whether the frame cropping offsets are present.
                /// </summary>
                public bool frame_cropping_flag;

                /// <summary>
                /// Specifies the cropped picture.
                /// </summary>
                public ulong frame_crop_left_offset;

                /// <summary>
                /// Specifies the cropped picture.
                /// </summary>
                public ulong frame_crop_right_offset;

                /// <summary>
                /// Specifies the cropped picture.
                /// </summary>
                public ulong frame_crop_top_offset;

                /// <summary>
                /// Specifies the cropped picture.
                /// </summary>
                public ulong frame_crop_bottom_offset;

                /// <summary>
                /// vui_parameters_present_flag equal to 1: Presents.
                /// vui_parameters_present_flag equal to 0: The decoder must use some mechanism, not specified in this Recommendation | International Standard.
                /// </summary>
                public bool vui_parameters_present_flag;

                /// <summary>
                /// Video Usability Information.
                /// </summary>
                public vui_parameters vui_parameter;

                /// <summary>
                /// MVC extension of the sequence parameter set.
                /// </summary>
                public seq_parameter_set_mvc_extension mvc_extension;

                public bool mvc_vui_parameters_present_flag;
                /// <summary>
                /// MVC extension of the video usability information.
                /// </summary>
                public mvc_vui_parameters_extension mvc_vui_parameters;
                
                public bool additional_extension2_flag;
                
                public List<bool> additional_extension2_data_flag = new List<bool>();

                /// <summary>
                /// Initializes a new instance of the seq_parameter_set_rbsp with specified <see cref="nal_unit"/>.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public seq_parameter_set_rbsp(nal_unit unit)
                    : base(unit)
                {
                }

                /// <summary>
                /// Decodes a delta-coded scaling list. Each entry read is a delta added to the
                /// previous scale, and reading stops for good once a delta brings the scale to
                /// zero.
                /// </summary>
                private long[] scaling_list(BitArrayReader bitReader, byte sizeOfScalingList)
                {
                    byte lastScale = 8;
                    byte nextScale = 8;
                    long[] scalingList = new long[sizeOfScalingList];
                    for (byte j = 0; j < sizeOfScalingList; j++)
                    {
                        if (nextScale != 0)
                        {
                            scalingList[j] = bitReader.GetSe();
                            // The delta is applied modulo 256: lastScale 8 with delta −8 gives 0,
                            // which ends the explicit list. Later entries are not read and stay 0
                            // in the array.
                            nextScale = (byte)((lastScale + scalingList[j] + 256) % 256);
                        }
                        // Once nextScale hits zero, lastScale keeps its last nonzero value.
                        lastScale = (nextScale == 0) ? lastScale : nextScale;
                    }
                    return scalingList;
                }

                /// <summary>
                /// Mirrors scaling_list step for step. Deltas are written until one brings the
                /// scale to zero, so an array produced by scaling_list serializes back to the same
                /// bits. The zero entries after the stop are not written.
                /// </summary>
                private void fill_scaling_list(BitWriter bw, long[] seq_scaling_matrix)
                {
                    byte lastScale = 8;
                    byte nextScale = 8;
                    for (byte j = 0; j < seq_scaling_matrix.Length; j++)
                    {
                        if (nextScale != 0)
                        {
                            bw.WriteSe(seq_scaling_matrix[j]);
                            nextScale = (byte)((lastScale + seq_scaling_matrix[j] + 256) % 256);
                        }
                        lastScale = (nextScale == 0) ? lastScale : nextScale;
                    }
                }

                /// <summary>
                /// Initializes all members and calculates their values.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public override void Load(nal_unit unit)
                {
                    // Load and GetBuffer follow the same field order. Any change to one must be
                    // matched in the other, or rewritten SPS units will not parse back the same
                    // way.
                    profile_idc = (byte)unit.bitReader.GetBits(8);
                    constraint_set0_flag = unit.bitReader.GetBits(1) == 1;
                    constraint_set1_flag = unit.bitReader.GetBits(1) == 1;
                    constraint_set2_flag = unit.bitReader.GetBits(1) == 1;
                    constraint_set3_flag = unit.bitReader.GetBits(1) == 1;
                    // Four bits after constraint_set3_flag are skipped. GetBuffer writes them back
                    // as zeros whatever their value in the source.
                    unit.bitReader.GetBits(4);
                    level_idc = (byte)unit.bitReader.GetBits(8);
                    seq_parameter_set_id = unit.bitReader.GetUe();
                    // These profile_idc values carry chroma format, bit depth and scaling matrix
                    // fields. GetBuffer repeats the same list, and both lists must stay identical.
                    if (profile_idc == 100 || profile_idc == 110 || profile_idc == 122 || profile_idc == 244 || profile_idc == 44 || profile_idc == 83 || profile_idc == 86 || profile_idc == 118 || profile_idc == 128)
                    {
                        chroma_format_idc = unit.bitReader.GetUe();
                        if (chroma_format_idc == 3)
                        {
                            // The flag read here is also what slice_header tests before reading
                            // colour_plane_id.
                            residual_colour_transform_flag = unit.bitReader.GetBits(1) == 1;
                        }
                        bit_depth_luma_minus8 = unit.bitReader.GetUe();
                        bit_depth_chroma_minus8 = unit.bitReader.GetUe();
                        qpprime_y_zero_transform_bypass_flag = unit.bitReader.GetBits(1) == 1;
                        seq_scaling_matrix_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (seq_scaling_matrix_present_flag)
                        {
                            // Eight lists: indexes 0 to 5 are 4x4 lists of 16 entries, and 6 and 7
                            // are 8x8 lists of 64. An absent list leaves its slot null, which
                            // GetBuffer writes back as a presence bit of 0.
                            for (int i = 0; i < 8; i++)
                            {
                                bool seq_scaling_list_present_flag = unit.bitReader.GetBits(1) == 1;
                                if (seq_scaling_list_present_flag)
                                {
                                    if (i < 6)
                                    {
                                        seq_scaling_matrix[i] = scaling_list(unit.bitReader, 16);
                                    }
                                    else
                                    {
                                        seq_scaling_matrix[i] = scaling_list(unit.bitReader, 64);
                                    }
                                }
                            }
                        }
                    }
                    log2_max_frame_num_minus4 = unit.bitReader.GetUe();
                    pic_order_cnt_type = unit.bitReader.GetUe();
                    // Type 0 carries the POC LSB width and type 1 carries offsets. Type 2 carries
                    // no extra fields, and the chain falls through with nothing read.
                    if (pic_order_cnt_type == 0)
                    {
                        log2_max_pic_order_cnt_lsb_minus4 = unit.bitReader.GetUe();
                    }
                    else if (pic_order_cnt_type == 1)
                    {
                        delta_pic_order_always_zero_flag = unit.bitReader.GetBits(1) == 1;
                        offset_for_non_ref_pic = unit.bitReader.GetSe();
                        offset_for_top_to_bottom_field = unit.bitReader.GetSe();
                        num_ref_frames_in_pic_order_cnt_cycle = unit.bitReader.GetUe();
                        // The cycle length sizes the offset array. GetBuffer later writes as many
                        // offsets as the array holds.
                        offset_for_ref_frame = new long[CheckedCount(unit.bitReader, num_ref_frames_in_pic_order_cnt_cycle)];
                        for (ulong i = 0; i < num_ref_frames_in_pic_order_cnt_cycle; i++)
                        {
                            offset_for_ref_frame[i] = unit.bitReader.GetSe();
                        }
                    }
                    num_ref_frames = unit.bitReader.GetUe();
                    gaps_in_frame_num_value_allowed_flag = unit.bitReader.GetBits(1) == 1;
                    pic_width_in_mbs_minus1 = unit.bitReader.GetUe();
                    pic_height_in_map_units_minus1 = unit.bitReader.GetUe();
                    frame_mbs_only_flag = unit.bitReader.GetBits(1) == 1;
                    if (!frame_mbs_only_flag)
                    {
                        mb_adaptive_frame_field_flag = unit.bitReader.GetBits(1) == 1;
                    }
                    direct_8x8_inference_flag = unit.bitReader.GetBits(1) == 1;
                    frame_cropping_flag = unit.bitReader.GetBits(1) == 1;
                    if (frame_cropping_flag)
                    {
                        frame_crop_left_offset = unit.bitReader.GetUe();
                        frame_crop_right_offset = unit.bitReader.GetUe();
                        frame_crop_top_offset = unit.bitReader.GetUe();
                        frame_crop_bottom_offset = unit.bitReader.GetUe();
                    }
                    // When VUI is absent, vui_parameter stays null. The timing setup in
                    // video_sequence.Load and the HRD code in ParseRbspes both read vui_parameter,
                    // so those paths need it to be present.
                    vui_parameters_present_flag = unit.bitReader.GetBits(1) == 1;
                    if (vui_parameters_present_flag)
                    {
                        // The VUI parser reads from the same bit reader, so it continues exactly
                        // where the SPS fields end.
                        vui_parameter = new vui_parameters(unit);
                    }
                    // Profiles 118 and 128 carry an MVC extension after the SPS body. One bit is
                    // skipped before it, and GetBuffer writes that bit back as 1.
                    if (profile_idc == 118 || profile_idc == 128)
                    {
                        unit.bitReader.GetBits(1);
                        mvc_extension = new seq_parameter_set_mvc_extension(unit);
                        mvc_vui_parameters_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (mvc_vui_parameters_present_flag)
                        {
                            mvc_vui_parameters = new mvc_vui_parameters_extension(unit);
                        }
                        additional_extension2_flag = unit.bitReader.GetBits(1) == 1;
                        if (additional_extension2_flag)
                        {
                            // Every remaining bit before the RBSP trailing bits is kept as a flag
                            // so that GetBuffer can reproduce it.
                            while (unit.bitReader.MoreRbspData)
                            {
                                additional_extension2_data_flag.Add(unit.bitReader.GetBits(1) == 1);
                            }
                        }
                    }
                }

                #region Profiles and levels definitions (MaxBR and MaxCPB).
                /// <summary>
                /// Maximum video bit rate of the level, in units of CpbBrNalFactor bits/s.
                /// </summary>
                public ulong MaxBR()
                {
                    // Values are in units of cpbBrNalFactor bits per second. GetHRDParameters
                    // multiplies the two, so level 41 with the High profile factor 1500 gives
                    // 75,000,000 bits per second before the cap.
                    switch (level_idc)
                    {
                        case 10: return 64;
                        // Level 11 with constraint_set3_flag is read as level 1b and gets the
                        // smaller rate.
                        case 11: return constraint_set3_flag ? (ulong)128 : (ulong)192;
                        case 12: return 384;
                        case 13: return 768;
                        case 20: return 2000;
                        case 21: return 4000;
                        case 22: return 4000;
                        case 30: return 10000;
                        case 31: return 14000;
                        case 32: return 20000;
                        case 40: return 20000;
                        case 41: return 50000;
                        case 42: return 50000;
                        case 50: return 135000;
                        case 51: return 240000;
                    }
                    // An unknown level_idc falls back to the level 51 value, the largest in the
                    // table.
                    return 240000;
                }

                /// <summary>
                /// Maximum CPB size of the level, in units of CpbBrNalFactor bits.
                /// </summary>
                public ulong MaxCPB()
                {
                    switch (level_idc)
                    {
                        case 10: return 175;
                        // Level 1b again takes the smaller buffer when constraint_set3_flag is
                        // set.
                        case 11: return constraint_set3_flag ? (ulong)350 : (ulong)500;
                        case 12: return 1000;
                        case 13: return 2000;
                        case 20: return 2000;
                        case 21: return 4000;
                        case 22: return 4000;
                        case 30: return 10000;
                        case 31: return 14000;
                        case 32: return 20000;
                        case 40: return 25000;
                        case 41: return 62500;
                        case 42: return 62500;
                        case 50: return 135000;
                        case 51: return 240000;
                    }
                    // An unknown level falls back to the largest buffer, as MaxBR does.
                    return 240000;
                }

                /// <summary>
                /// CpbBrNalFactor of the profile.
                /// </summary>                
                public ulong cpbBrNalFactor()
                {
                    // Profiles not listed, including Baseline and Main, use 1200.
                    switch (profile_idc)
                    {
                        case 100: return 1500;
                        case 110: return 3600;
                        case 122: return 4800;
                        case 144: return 4800;
                        case 244: return 4800;
                        default: return 1200;
                    }
                }
                #endregion Profiles and levels definitions (MaxBR and MaxCPB).
                
                #region Create hrd_parameters.
                /// <summary>
                /// Builds one NAL HRD schedule from the level limits. The outputs are already
                /// encoded as scale plus value-minus-one, as hrd_parameters stores them.
                /// initial_cpb_removal_delay is the time, in 90 kHz ticks, to fill the buffer at
                /// the chosen rate.
                /// </summary>
                public void GetHRDParameters(out byte bit_rate_scale, out byte cpb_size_scale, out ulong bit_rate_value_minus1, out ulong cpb_size_value_minus1, out ulong initial_cpb_removal_delay)
                {
                    // Rate in bits per second: for profile 100 at level 41 this is 1500 × 50000 =
                    // 75,000,000, capped to 30,000,000.
                    bit_rate_value_minus1 = cpbBrNalFactor() * MaxBR();
                    if (bit_rate_value_minus1 > 30000000)
                    {
                        bit_rate_value_minus1 = 30000000;
                    }
                    // Dividing by 64 removes the fixed 2^6 factor of the bit rate encoding:
                    // 30,000,000 becomes 468,750.
                    bit_rate_value_minus1 = bit_rate_value_minus1 >> 6;

                    // Buffer size works the same way: 1500 × 62500 = 93,750,000 is capped to
                    // 20,000,000, and the shift by 4 below removes the fixed 2^4 factor, giving
                    // 1,250,000.
                    cpb_size_value_minus1 = cpbBrNalFactor() * MaxCPB();
                    if (cpb_size_value_minus1 > 20000000)
                    {
                        cpb_size_value_minus1 = 20000000;
                    }
                    cpb_size_value_minus1 = cpb_size_value_minus1 >> 4;

                    // Shifting back restores bits and bits per second: 90000 × 20,000,000 /
                    // 30,000,000 = 60,000 ticks, two thirds of a second at 90 kHz. The product
                    // fits easily in a ulong.
                    initial_cpb_removal_delay = (90000 * ((cpb_size_value_minus1 << 4)) / ((bit_rate_value_minus1 << 6)));

                    bit_rate_scale = 0;
                    // Trailing zero bits move into the scale: 468,750 halves once to the odd
                    // 234,375, so bit_rate_scale is 1. The loop needs a nonzero value, and the
                    // smallest one possible here is 1200 × 64 / 64 = 1200.
                    while ((bit_rate_value_minus1 & 1) == 0)
                    {
                        bit_rate_scale++;
                        bit_rate_value_minus1 = bit_rate_value_minus1 >> 1;
                    }
                    // Stored as value minus one, so 234,375 becomes 234,374.
                    bit_rate_value_minus1--;
                    cpb_size_scale = 0;
                    // 1,250,000 halves four times to the odd 78,125, giving cpb_size_scale 4 and,
                    // after the decrement, 78,124. The smallest possible input, 1200 × 175 / 16 =
                    // 13,125, is nonzero, so the loop ends.
                    while ((cpb_size_value_minus1 & 1) == 0)
                    {
                        cpb_size_scale++;
                        cpb_size_value_minus1 = cpb_size_value_minus1 >> 1;
                    }
                    cpb_size_value_minus1--;
                }
                #endregion Create hrd_parameters.

                #region Create SPS.

                /// <summary>
                /// Writes fields in the order Load reads them, so a parsed SPS serializes back to
                /// the same bits. The exceptions are the four reserved bits, written as zero, the
                /// bit before the MVC extension, written as one, and any field the caller changed,
                /// such as the VUI HRD set by ParseRbspes.
                /// </summary>
                public void GetBuffer(BitWriter bw)
                {
                    bw.SetBits(profile_idc, 8);
                    bw.SetBits(constraint_set0_flag ? 1 : 0, 1);
                    bw.SetBits(constraint_set1_flag ? 1 : 0, 1);
                    bw.SetBits(constraint_set2_flag ? 1 : 0, 1);
                    bw.SetBits(constraint_set3_flag ? 1 : 0, 1);
                    bw.SetBits(0, 4);
                    bw.SetBits(level_idc, 8);
                    bw.WriteUe(seq_parameter_set_id);
                    if (profile_idc == 100 || profile_idc == 110 || profile_idc == 122 || profile_idc == 244 || profile_idc == 44 || profile_idc == 83 || profile_idc == 86 || profile_idc == 118 || profile_idc == 128)
                    {
                        bw.WriteUe(chroma_format_idc);
                        if (chroma_format_idc == 3)
                        {
                            bw.SetBits(residual_colour_transform_flag ? 1 : 0, 1);
                        }
                        bw.WriteUe(bit_depth_luma_minus8);
                        bw.WriteUe(bit_depth_chroma_minus8);
                        bw.SetBits(qpprime_y_zero_transform_bypass_flag ? 1 : 0, 1);
                        bw.SetBits(seq_scaling_matrix_present_flag ? 1 : 0, 1);
                        if (seq_scaling_matrix_present_flag)
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                // A null slot writes presence bit 0 and nothing else, matching how
                                // Load leaves absent lists as null.
                                bw.SetBits(seq_scaling_matrix[i] == null ? 0 : 1, 1);
                                if (seq_scaling_matrix[i] != null)
                                {
                                    // Both branches call the same writer. The list length comes
                                    // from the array itself, 16 or 64, as sized by scaling_list.
                                    if (i < 6)
                                    {
                                        fill_scaling_list(bw, seq_scaling_matrix[i]);
                                    }
                                    else
                                    {
                                        fill_scaling_list(bw, seq_scaling_matrix[i]);
                                    }
                                }
                            }
                        }
                    }
                    bw.WriteUe(log2_max_frame_num_minus4);
                    bw.WriteUe(pic_order_cnt_type);
                    if (pic_order_cnt_type == 0)
                    {
                        bw.WriteUe(log2_max_pic_order_cnt_lsb_minus4);
                    }
                    else if (pic_order_cnt_type == 1)
                    {
                        bw.SetBits(delta_pic_order_always_zero_flag ? 1 : 0, 1);
                        bw.WriteSe(offset_for_non_ref_pic);
                        bw.WriteSe(offset_for_top_to_bottom_field);
                        bw.WriteUe(num_ref_frames_in_pic_order_cnt_cycle);
                        // The loop count comes from the array length, which Load set to
                        // num_ref_frames_in_pic_order_cnt_cycle, so the two stay consistent.
                        for (int i = 0; i < offset_for_ref_frame.Length; i++)
                        {
                            bw.WriteSe(offset_for_ref_frame[i]);
                        }
                    }
                    bw.WriteUe(num_ref_frames);
                    bw.SetBits(gaps_in_frame_num_value_allowed_flag ? 1 : 0, 1);
                    bw.WriteUe(pic_width_in_mbs_minus1);
                    bw.WriteUe(pic_height_in_map_units_minus1);
                    bw.SetBits(frame_mbs_only_flag ? 1 : 0, 1);
                    if (!frame_mbs_only_flag)
                    {
                        bw.SetBits(mb_adaptive_frame_field_flag ? 1 : 0, 1);
                    }
                    bw.SetBits(direct_8x8_inference_flag ? 1 : 0, 1);
                    bw.SetBits(frame_cropping_flag ? 1 : 0, 1);
                    if (frame_cropping_flag)
                    {
                        bw.WriteUe(frame_crop_left_offset);
                        bw.WriteUe(frame_crop_right_offset);
                        bw.WriteUe(frame_crop_top_offset);
                        bw.WriteUe(frame_crop_bottom_offset);
                    }
                    bw.SetBits(vui_parameters_present_flag ? 1 : 0, 1);
                    if (vui_parameters_present_flag)
                    {
                        // Writes the VUI in its current state. Any HRD changes made before this
                        // call appear in the output.
                        vui_parameter.GetBuffer(bw);
                    }
                    if (profile_idc == 118 || profile_idc == 128)
                    {
                        // Mirrors the bit Load skips before the MVC extension.
                        bw.SetBits(1, 1);
                        mvc_extension.GetBuffer(bw);
                        bw.SetBits(mvc_vui_parameters_present_flag ? 1 : 0, 1);
                        if (mvc_vui_parameters_present_flag)
                        {
                            mvc_vui_parameters.GetBuffer(bw);
                        }
                        bw.SetBits(additional_extension2_flag ? 1 : 0, 1);
                        if (additional_extension2_flag)
                        {
                            foreach (bool bit1 in additional_extension2_data_flag)
                            {
                                bw.SetBits(bit1 ? 1 : 0, 1);
                            }
                        }
                    }
                    // Closes the RBSP with its stop bit and alignment. Start code, header and
                    // emulation prevention are left to the caller, which in ParseRbspes passes the
                    // result through Add003.
                    bw.RbspTrailingBits();
                }

                /// <summary>
                /// Holds one hrd_parameters structure. The defaults describe a single schedule with
                /// delay fields of 32, 24 and 24 bits and a 24-bit time offset. ParseRbspes relies
                /// on those defaults when it attaches a fresh instance to a rewritten SPS and fills
                /// in only the rate and size.
                /// </summary>
                public class hrd_parameters : rbsp
                {
                    public ulong cpb_cnt_minus1;
                    public byte bit_rate_scale;
                    public byte cpb_size_scale;
                    public ulong[] bit_rate_value_minus1 = new ulong[1];
                    public ulong[] cpb_size_value_minus1 = new ulong[1];
                    public bool[] cbr_flag = new bool[1];
                    /// <summary>
                    /// Stored minus one, so 31 means the initial CPB removal delay fields are 32
                    /// bits wide.
                    /// </summary>
                    public byte initial_cpb_removal_delay_length_minus1 = 31;
                    public byte cpb_removal_delay_length_minus1 = 23;
                    public byte dpb_output_delay_length_minus1 = 23;
                    public byte time_offset_length = 24;

                    /// <summary>
                    /// Used by ParseRbspes to create HRD parameters that were not parsed from the
                    /// stream. The arrays already hold one entry, ready for GetHRDParameters to
                    /// write into.
                    /// </summary>
                    public hrd_parameters()
                    {
                    }

                    public hrd_parameters(nal_unit unit)
                        : base(unit)
                    {
                    }

                    public override void Load(nal_unit unit)
                    {
                        cpb_cnt_minus1 = unit.bitReader.GetUe();
                        bit_rate_scale = (byte)unit.bitReader.GetBits(4);
                        cpb_size_scale = (byte)unit.bitReader.GetBits(4);
                        // Arrays are sized by the checked count, so a single schedule
                        // (cpb_cnt_minus1 0) gives one entry in each array.
                        ulong cpb_cnt = CheckedCount(unit.bitReader, cpb_cnt_minus1 + 1);
                        bit_rate_value_minus1 = new ulong[cpb_cnt];
                        cpb_size_value_minus1 = new ulong[cpb_cnt];
                        cbr_flag = new bool[cpb_cnt];
                        for (ulong SchedSelIdx = 0; SchedSelIdx <= cpb_cnt_minus1; SchedSelIdx++)
                        {
                            bit_rate_value_minus1[SchedSelIdx] = unit.bitReader.GetUe();
                            cpb_size_value_minus1[SchedSelIdx] = unit.bitReader.GetUe();
                            cbr_flag[SchedSelIdx] = unit.bitReader.GetBits(1) == 1;
                        }
                        // The delay field widths are stored minus one, in five bits each.
                        // buffering_period and pic_timing add one back when they read the delays.
                        initial_cpb_removal_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                        cpb_removal_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                        dpb_output_delay_length_minus1 = (byte)unit.bitReader.GetBits(5);
                        time_offset_length = (byte)unit.bitReader.GetBits(5);
                    }

                    public void GetBuffer(BitWriter bw)
                    {
                        // Writes the arrays up to cpb_cnt_minus1, so the arrays must hold at least
                        // cpb_cnt_minus1 + 1 entries. The default instance holds one, matching its
                        // count of 0.
                        bw.WriteUe(cpb_cnt_minus1);
                        bw.SetBits(bit_rate_scale, 4);
                        bw.SetBits(cpb_size_scale, 4);
                        for (ulong SchedSelIdx = 0; SchedSelIdx <= cpb_cnt_minus1; SchedSelIdx++)
                        {
                            bw.WriteUe(bit_rate_value_minus1[SchedSelIdx]);
                            bw.WriteUe(cpb_size_value_minus1[SchedSelIdx]);
                            bw.SetBits(cbr_flag[SchedSelIdx] ? 1 : 0, 1);
                        }
                        bw.SetBits(initial_cpb_removal_delay_length_minus1, 5);
                        bw.SetBits(cpb_removal_delay_length_minus1, 5);
                        bw.SetBits(dpb_output_delay_length_minus1, 5);
                        bw.SetBits(time_offset_length, 5);
                    }
                }

                public class vui_parameters : rbsp
                {
                    /// <summary>
                    /// Specifies whether aspect_ratio_idc is present.
                    /// </summary>
                    public bool aspect_ratio_info_present_flag;
                    public byte aspect_ratio_idc;
                    public ushort sar_width;
                    public ushort sar_height;
                    public bool overscan_info_present_flag;
                    public bool overscan_appropriate_flag;
                    public bool video_signal_type_present_flag;
                    public byte video_format;
                    public bool video_full_range_flag;
                    public bool colour_description_present_flag;
                    public byte colour_primaries;
                    public byte transfer_characteristics;
                    public byte matrix_coefficients;
                    public bool chroma_loc_info_present_flag;
                    public long chroma_sample_loc_type_top_field;
                    public long chroma_sample_loc_type_bottom_field;
                    public bool timing_info_present_flag;
                    public uint num_units_in_tick;
                    public uint time_scale;
                    public bool fixed_frame_rate_flag;
                    public bool nal_hrd_parameters_present_flag;
                    public hrd_parameters nal_hrd_parameters;
                    public bool vcl_hrd_parameters_present_flag;
                    public hrd_parameters vcl_hrd_parameters;
                    public bool low_delay_hrd_flag;
                    public bool pic_struct_present_flag;
                    public bool bitstream_restriction_flag;
                    public bool motion_vectors_over_pic_boundaries_flag;
                    public ulong max_bytes_per_pic_denom;
                    public ulong max_bits_per_mb_denom;
                    public ulong log2_max_mv_length_horizontal;
                    public ulong log2_max_mv_length_vertical;
                    public ulong num_reorder_frames;
                    public ulong max_dec_frame_buffering;

                    public vui_parameters(nal_unit unit)
                        : base(unit)
                    {
                    }

                    public override void Load(nal_unit unit)
                    {
                        // Every optional group is guarded by its presence flag. Absent groups
                        // leave their fields at defaults, and GetBuffer writes them back only
                        // under the same flags.
                        aspect_ratio_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (aspect_ratio_info_present_flag)
                        {
                            aspect_ratio_idc = (byte)unit.bitReader.GetBits(8);
                            // aspect_ratio_idc 255 means an explicit sample aspect ratio, sent as
                            // two 16-bit values.
                            if (aspect_ratio_idc == 255)
                            {
                                sar_width = (ushort)unit.bitReader.GetBits(16);
                                sar_height = (ushort)unit.bitReader.GetBits(16);
                            }
                        }
                        overscan_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (overscan_info_present_flag)
                        {
                            overscan_appropriate_flag = unit.bitReader.GetBits(1) == 1;
                        }
                        video_signal_type_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (video_signal_type_present_flag)
                        {
                            video_format = (byte)unit.bitReader.GetBits(3);
                            video_full_range_flag = unit.bitReader.GetBits(1) == 1;
                            colour_description_present_flag = unit.bitReader.GetBits(1) == 1;
                            if (colour_description_present_flag)
                            {
                                colour_primaries = (byte)unit.bitReader.GetBits(8);
                                transfer_characteristics = (byte)unit.bitReader.GetBits(8);
                                matrix_coefficients = (byte)unit.bitReader.GetBits(8);
                            }
                        }
                        chroma_loc_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (chroma_loc_info_present_flag)
                        {
                            chroma_sample_loc_type_top_field = (long)unit.bitReader.GetUe();
                            chroma_sample_loc_type_bottom_field = (long)unit.bitReader.GetUe();
                        }
                        timing_info_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (timing_info_present_flag)
                        {
                            // These two 32-bit values drive both the timestamp scale in
                            // video_sequence.Load and the frame rate classification in
                            // GetFrameRate.
                            num_units_in_tick = (uint)unit.bitReader.GetBits(32);
                            time_scale = (uint)unit.bitReader.GetBits(32);
                            fixed_frame_rate_flag = unit.bitReader.GetBits(1) == 1;
                        }
                        nal_hrd_parameters_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (nal_hrd_parameters_present_flag)
                        {
                            // The HRD parser continues on the same bit reader. Its field widths
                            // are what buffering_period and pic_timing later use to size the delay
                            // fields.
                            nal_hrd_parameters = new hrd_parameters(unit);
                        }
                        vcl_hrd_parameters_present_flag = unit.bitReader.GetBits(1) == 1;
                        if (vcl_hrd_parameters_present_flag)
                        {
                            vcl_hrd_parameters = new hrd_parameters(unit);
                        }
                        // low_delay_hrd_flag is present only when at least one HRD is. GetBuffer
                        // applies the same test, so adding or removing an HRD keeps the bit layout
                        // consistent.
                        if (nal_hrd_parameters_present_flag ||
                            vcl_hrd_parameters_present_flag)
                        {
                            low_delay_hrd_flag = unit.bitReader.GetBits(1) == 1;
                        }
                        pic_struct_present_flag = unit.bitReader.GetBits(1) == 1;
                        bitstream_restriction_flag = unit.bitReader.GetBits(1) == 1;
                        if (bitstream_restriction_flag)
                        {
                            motion_vectors_over_pic_boundaries_flag = unit.bitReader.GetBits(1) == 1;
                            max_bytes_per_pic_denom = unit.bitReader.GetUe();
                            max_bits_per_mb_denom = unit.bitReader.GetUe();
                            log2_max_mv_length_horizontal = unit.bitReader.GetUe();
                            log2_max_mv_length_vertical = unit.bitReader.GetUe();
                            // num_reorder_frames and max_dec_frame_buffering are parsed only for
                            // re-serialization. Frame reordering here is derived from picture
                            // types, not from these values.
                            num_reorder_frames = unit.bitReader.GetUe();
                            max_dec_frame_buffering = unit.bitReader.GetUe();
                        }
                    }

                    /// <summary>
                    /// Serializes the fields in the order Load reads them. ParseRbspes changes
                    /// nal_hrd_parameters_present_flag and nal_hrd_parameters before calling this
                    /// through the SPS, which is how the rewritten HRD reaches the output.
                    /// </summary>
                    public void GetBuffer(BitWriter bw)
                    {
                        bw.SetBits(aspect_ratio_info_present_flag ? 1 : 0, 1);
                        if (aspect_ratio_info_present_flag)
                        {
                            bw.SetBits(aspect_ratio_idc, 8);
                            if (aspect_ratio_idc == 255)
                            {
                                bw.SetBits(sar_width, 16);
                                bw.SetBits(sar_height, 16);
                            }
                        }
                        bw.SetBits(overscan_info_present_flag ? 1 : 0, 1);
                        if (overscan_info_present_flag)
                        {
                            bw.SetBits(overscan_appropriate_flag ? 1 : 0, 1);
                        }
                        bw.SetBits(video_signal_type_present_flag ? 1 : 0, 1);
                        if (video_signal_type_present_flag)
                        {
                            bw.SetBits(video_format, 3);
                            bw.SetBits(video_full_range_flag ? 1 : 0, 1);
                            bw.SetBits(colour_description_present_flag ? 1 : 0, 1);
                            if (colour_description_present_flag)
                            {
                                bw.SetBits(colour_primaries, 8);
                                bw.SetBits(transfer_characteristics, 8);
                                bw.SetBits(matrix_coefficients, 8);
                            }
                        }
                        bw.SetBits(chroma_loc_info_present_flag ? 1 : 0, 1);
                        if (chroma_loc_info_present_flag)
                        {
                            // The chroma location types were stored as long, so they are cast back
                            // to unsigned for ue coding.
                            bw.WriteUe((ulong)chroma_sample_loc_type_top_field);
                            bw.WriteUe((ulong)chroma_sample_loc_type_bottom_field);
                        }
                        bw.SetBits(timing_info_present_flag ? 1 : 0, 1);
                        if (timing_info_present_flag)
                        {
                            bw.SetBits(num_units_in_tick, 32);
                            bw.SetBits(time_scale, 32);
                            bw.SetBits(fixed_frame_rate_flag ? 1 : 0, 1);
                        }
                        bw.SetBits(nal_hrd_parameters_present_flag ? 1 : 0, 1);
                        if (nal_hrd_parameters_present_flag)
                        {
                            // nal_hrd_parameters must be set whenever the flag is true.
                            // ParseRbspes attaches a generated instance before setting the flag on
                            // a rewritten SPS.
                            nal_hrd_parameters.GetBuffer(bw);
                        }
                        bw.SetBits(vcl_hrd_parameters_present_flag ? 1 : 0, 1);
                        if (vcl_hrd_parameters_present_flag)
                        {
                            vcl_hrd_parameters.GetBuffer(bw);
                        }
                        if (nal_hrd_parameters_present_flag || vcl_hrd_parameters_present_flag)
                        {
                            bw.SetBits(low_delay_hrd_flag ? 1 : 0, 1);
                        }
                        bw.SetBits(pic_struct_present_flag ? 1 : 0, 1);
                        bw.SetBits(bitstream_restriction_flag ? 1 : 0, 1);
                        if (bitstream_restriction_flag)
                        {
                            bw.SetBits(motion_vectors_over_pic_boundaries_flag ? 1 : 0, 1);
                            bw.WriteUe(max_bytes_per_pic_denom);
                            bw.WriteUe(max_bits_per_mb_denom);
                            bw.WriteUe(log2_max_mv_length_horizontal);
                            bw.WriteUe(log2_max_mv_length_vertical);
                            bw.WriteUe(num_reorder_frames);
                            bw.WriteUe(max_dec_frame_buffering);
                        }
                    }
                }

                public class seq_parameter_set_mvc_extension : rbsp
                {
                    public seq_parameter_set_mvc_extension(nal_unit unit)
                        : base(unit)
                    {
                    }
                    /// <summary>
                    /// Number of views minus 1.
                    /// </summary>
                    public ulong num_views_minus1 = 0;

                    /// <summary>
                    /// Number of signalled levels minus 1.
                    /// </summary>
                    public ulong num_level_values_signalled_minus1 = 0;

                    /// <summary>
                    /// Single-element defaults are replaced by Load. They only matter for an
                    /// instance whose Load did not run to completion.
                    /// </summary>
                    public ulong[] view_id = new ulong[1], num_anchor_refs_l0 = new ulong[1], num_anchor_refs_l1 = new ulong[1], num_non_anchor_refs_l0 = new ulong[1], num_non_anchor_refs_l1 = new ulong[1];

                    public ulong[][] anchor_ref_l0 = new ulong[1][], anchor_ref_l1 = new ulong[1][], non_anchor_ref_l0 = new ulong[1][], non_anchor_ref_l1 = new ulong[1][];

                    public byte[] level_idc = new byte[1];

                    public ulong[] num_applicable_ops_minus1 = new ulong[1];

                    public byte[][] applicable_op_temporal_id = new byte[1][];
                    public ulong[][] applicable_op_num_target_views_minus1 = new ulong[1][];
                    public ulong[][][] applicable_op_target_view_id = new ulong[1][][];
                    public ulong[][] applicable_op_num_views_minus1 = new ulong[1][];

                    public override void Load(nal_unit unit)
                    {
                        // The view count drives every array below. Each count read from the stream
                        // is checked against the remaining bits before allocation.
                        num_views_minus1 = unit.bitReader.GetUe();
                        view_id = new ulong[CheckedCount(unit.bitReader, num_views_minus1 + 1)];
                        for (ulong i = 0; i <= num_views_minus1; i++)
                        {
                            view_id[i] = unit.bitReader.GetUe();
                        }
                        num_anchor_refs_l0 = new ulong[num_views_minus1 + 1];
                        anchor_ref_l0 = new ulong[num_views_minus1 + 1][];
                        num_anchor_refs_l1 = new ulong[num_views_minus1 + 1];
                        anchor_ref_l1 = new ulong[num_views_minus1 + 1][];
                        // Reference lists start at view 1. Index 0 stays zero and null, and
                        // GetBuffer skips it the same way.
                        for (ulong i = 1; i <= num_views_minus1; i++)
                        {
                            num_anchor_refs_l0[i] = unit.bitReader.GetUe();
                            anchor_ref_l0[i] = new ulong[CheckedCount(unit.bitReader, num_anchor_refs_l0[i])];
                            for (ulong j = 0; j < num_anchor_refs_l0[i]; j++)
                            {
                                anchor_ref_l0[i][j] = unit.bitReader.GetUe();
                            }
                            num_anchor_refs_l1[i] = unit.bitReader.GetUe();
                            anchor_ref_l1[i] = new ulong[CheckedCount(unit.bitReader, num_anchor_refs_l1[i])];
                            for (ulong j = 0; j < num_anchor_refs_l1[i]; j++)
                            {
                                anchor_ref_l1[i][j] = unit.bitReader.GetUe();
                            }
                        }
                        num_non_anchor_refs_l0 = new ulong[num_views_minus1 + 1];
                        non_anchor_ref_l0 = new ulong[num_views_minus1 + 1][];
                        num_non_anchor_refs_l1 = new ulong[num_views_minus1 + 1];
                        non_anchor_ref_l1 = new ulong[num_views_minus1 + 1][];
                        for (ulong i = 1; i <= num_views_minus1; i++)
                        {
                            num_non_anchor_refs_l0[i] = unit.bitReader.GetUe();
                            non_anchor_ref_l0[i] = new ulong[CheckedCount(unit.bitReader, num_non_anchor_refs_l0[i])];
                            for (ulong j = 0; j < num_non_anchor_refs_l0[i]; j++)
                            {
                                non_anchor_ref_l0[i][j] = unit.bitReader.GetUe();
                            }
                            num_non_anchor_refs_l1[i] = unit.bitReader.GetUe();
                            non_anchor_ref_l1[i] = new ulong[CheckedCount(unit.bitReader, num_non_anchor_refs_l1[i])];
                            for (ulong j = 0; j < num_non_anchor_refs_l1[i]; j++)
                            {
                                non_anchor_ref_l1[i][j] = unit.bitReader.GetUe();
                            }
                        }

                        num_level_values_signalled_minus1 = unit.bitReader.GetUe();
                        // One set of level and operation point entries per signalled level. The
                        // inner operation point count is checked separately for each level.
                        ulong num_level_values = CheckedCount(unit.bitReader, num_level_values_signalled_minus1 + 1);
                        level_idc = new byte[num_level_values];
                        num_applicable_ops_minus1 = new ulong[num_level_values];
                        applicable_op_temporal_id = new byte[num_level_values][];
                        applicable_op_num_target_views_minus1 = new ulong[num_level_values][];
                        applicable_op_target_view_id = new ulong[num_level_values][][];
                        applicable_op_num_views_minus1 = new ulong[num_level_values][];
                        for (ulong i = 0; i <= num_level_values_signalled_minus1; i++)
                        {
                            level_idc[i] = (byte)unit.bitReader.GetBits(8);
                            num_applicable_ops_minus1[i] = unit.bitReader.GetUe();
                            ulong num_applicable_ops = CheckedCount(unit.bitReader, num_applicable_ops_minus1[i] + 1);
                            applicable_op_temporal_id[i] = new byte[num_applicable_ops];
                            applicable_op_num_target_views_minus1[i] = new ulong[num_applicable_ops];
                            applicable_op_num_views_minus1[i] = new ulong[num_applicable_ops];
                            applicable_op_target_view_id[i] = new ulong[num_applicable_ops][];
                            for (ulong j = 0; j <= num_applicable_ops_minus1[i]; j++)
                            {
                                applicable_op_temporal_id[i][j] = (byte)unit.bitReader.GetBits(3);
                                applicable_op_num_target_views_minus1[i][j] = unit.bitReader.GetUe();
                                // Each operation point lists num_target_views_minus1 + 1 target
                                // view ids, allocated after the bit check.
                                applicable_op_target_view_id[i][j] = new ulong[CheckedCount(unit.bitReader, applicable_op_num_target_views_minus1[i][j] + 1)];
                                for (ulong k = 0; k <= applicable_op_num_target_views_minus1[i][j]; k++)
                                {
                                    applicable_op_target_view_id[i][j][k] = unit.bitReader.GetUe();
                                }
                                applicable_op_num_views_minus1[i][j] = unit.bitReader.GetUe();
                            }
                        }
                    }

                    /// <summary>
                    /// Writes back exactly what Load read, in the same nested order, including the
                    /// skipped index 0 in the reference loops.
                    /// </summary>
                    public void GetBuffer(BitWriter bw)
                    {
                        bw.WriteUe(num_views_minus1);
                        for (ulong i = 0; i <= num_views_minus1; i++)
                        {
                            bw.WriteUe(view_id[i]);
                        }
                        for (ulong i = 1; i <= num_views_minus1; i++)
                        {
                            bw.WriteUe(num_anchor_refs_l0[i]);
                            for (ulong j = 0; j < num_anchor_refs_l0[i]; j++)
                            {
                                bw.WriteUe(anchor_ref_l0[i][j]);
                            }
                            bw.WriteUe(num_anchor_refs_l1[i]);
                            for (ulong j = 0; j < num_anchor_refs_l1[i]; j++)
                            {
                                bw.WriteUe(anchor_ref_l1[i][j]);
                            }
                        }
                        for (ulong i = 1; i <= num_views_minus1; i++)
                        {
                            bw.WriteUe(num_non_anchor_refs_l0[i]);
                            for (ulong j = 0; j < num_non_anchor_refs_l0[i]; j++)
                            {
                                bw.WriteUe(non_anchor_ref_l0[i][j]);
                            }
                            bw.WriteUe(num_non_anchor_refs_l1[i]);
                            for (ulong j = 0; j < num_non_anchor_refs_l1[i]; j++)
                            {
                                bw.WriteUe(non_anchor_ref_l1[i][j]);
                            }
                        }
                        bw.WriteUe(num_level_values_signalled_minus1);
                        for (ulong i = 0; i <= num_level_values_signalled_minus1; i++)
                        {
                            bw.SetBits(level_idc[i], 8);
                            bw.WriteUe(num_applicable_ops_minus1[i]);
                            for (ulong j = 0; j <= num_applicable_ops_minus1[i]; j++)
                            {
                                bw.SetBits(applicable_op_temporal_id[i][j], 3);
                                bw.WriteUe(applicable_op_num_target_views_minus1[i][j]);
                                for (ulong k = 0; k <= applicable_op_num_target_views_minus1[i][j]; k++)
                                {
                                    bw.WriteUe(applicable_op_target_view_id[i][j][k]);
                                }
                                bw.WriteUe(applicable_op_num_views_minus1[i][j]);
                            }
                        }
                    }
                }

                public class mvc_vui_parameters_extension : rbsp
                {
                    public mvc_vui_parameters_extension(nal_unit unit)
                        : base(unit)
                    {
                    }

                    public ulong vui_mvc_num_ops_minus1;
                    /// <summary>
                    /// Empty arrays until Load sizes them to vui_mvc_num_ops_minus1 + 1.
                    /// </summary>
                    public byte[] vui_mvc_temporal_id = new byte[0];
                    public ulong[] vui_mvc_num_target_output_views_minus1 = new ulong[0];
                    public ulong[][] vui_mvc_view_id = new ulong[0][];
                    public bool[] vui_mvc_timing_info_present_flag = new bool[0];
                    public uint[] vui_mvc_num_units_in_tick = new uint[0];
                    public uint[] vui_mvc_time_scale = new uint[0];
                    public bool[] vui_mvc_fixed_frame_rate_flag = new bool[0];
                    public bool[] vui_mvc_nal_hrd_parameters_present_flag = new bool[0];
                    public hrd_parameters[] vui_mvc_nal_hrd_parameters = new hrd_parameters[0];
                    public bool[] vui_mvc_vcl_hrd_parameters_present_flag = new bool[0];
                    public hrd_parameters[] vui_mvc_vcl_hrd_parameters = new hrd_parameters[0];
                    public bool[] vui_mvc_low_delay_hrd_flag = new bool[0];
                    public bool[] vui_mvc_pic_struct_present_flag = new bool[0];

                    public override void Load(nal_unit unit)
                    {
                        // One group of timing and HRD fields per operation point. The arrays are
                        // allocated up front from the checked count.
                        vui_mvc_num_ops_minus1 = unit.bitReader.GetUe();
                        ulong vui_mvc_num_ops = CheckedCount(unit.bitReader, vui_mvc_num_ops_minus1 + 1);
                        vui_mvc_temporal_id = new byte[vui_mvc_num_ops];
                        vui_mvc_num_target_output_views_minus1 = new ulong[vui_mvc_num_ops];
                        vui_mvc_view_id = new ulong[vui_mvc_num_ops][];
                        vui_mvc_timing_info_present_flag = new bool[vui_mvc_num_ops];
                        vui_mvc_num_units_in_tick = new uint[vui_mvc_num_ops];
                        vui_mvc_time_scale = new uint[vui_mvc_num_ops];
                        vui_mvc_fixed_frame_rate_flag = new bool[vui_mvc_num_ops];
                        vui_mvc_nal_hrd_parameters_present_flag = new bool[vui_mvc_num_ops];
                        vui_mvc_vcl_hrd_parameters_present_flag = new bool[vui_mvc_num_ops];
                        vui_mvc_low_delay_hrd_flag = new bool[vui_mvc_num_ops];
                        vui_mvc_pic_struct_present_flag = new bool[vui_mvc_num_ops];
                        vui_mvc_nal_hrd_parameters = new hrd_parameters[vui_mvc_num_ops];
                        vui_mvc_vcl_hrd_parameters = new hrd_parameters[vui_mvc_num_ops];
                        for (ulong i = 0; i <= vui_mvc_num_ops_minus1; i++)
                        {
                            vui_mvc_temporal_id[i] = (byte)unit.bitReader.GetBits(3);
                            vui_mvc_num_target_output_views_minus1[i] = unit.bitReader.GetUe();
                            vui_mvc_view_id[i] = new ulong[CheckedCount(unit.bitReader, vui_mvc_num_target_output_views_minus1[i] + 1)];
                            for (ulong j = 0; j <= vui_mvc_num_target_output_views_minus1[i]; j++)
                            {
                                vui_mvc_view_id[i][j] = unit.bitReader.GetUe();
                            }
                            vui_mvc_timing_info_present_flag[i] = unit.bitReader.GetBits(1) == 1;
                            if (vui_mvc_timing_info_present_flag[i])
                            {
                                vui_mvc_num_units_in_tick[i] = (uint)unit.bitReader.GetBits(32);
                                vui_mvc_time_scale[i] = (uint)unit.bitReader.GetBits(32);
                                vui_mvc_fixed_frame_rate_flag[i] = unit.bitReader.GetBits(1) == 1;
                            }
                            vui_mvc_nal_hrd_parameters_present_flag[i] = unit.bitReader.GetBits(1) == 1;
                            if (vui_mvc_nal_hrd_parameters_present_flag[i])
                            {
                                // Each operation point can carry its own NAL and VCL HRD, parsed
                                // with the same hrd_parameters reader as the SPS VUI.
                                vui_mvc_nal_hrd_parameters[i] = new hrd_parameters(unit);
                            }
                            vui_mvc_vcl_hrd_parameters_present_flag[i] = unit.bitReader.GetBits(1) == 1;
                            if (vui_mvc_vcl_hrd_parameters_present_flag[i])
                            {
                                vui_mvc_vcl_hrd_parameters[i] = new hrd_parameters(unit);
                            }
                            if (vui_mvc_nal_hrd_parameters_present_flag[i] || vui_mvc_vcl_hrd_parameters_present_flag[i])
                            {
                                vui_mvc_low_delay_hrd_flag[i] = unit.bitReader.GetBits(1) == 1;
                            }
                            vui_mvc_pic_struct_present_flag[i] = unit.bitReader.GetBits(1) == 1;
                        }
                    }

                    public void GetBuffer(BitWriter bw)
                    {
                        bw.WriteUe(vui_mvc_num_ops_minus1);
                        for (ulong i = 0; i <= vui_mvc_num_ops_minus1; i++)
                        {
                            bw.SetBits(vui_mvc_temporal_id[i], 3);
                            bw.WriteUe(vui_mvc_num_target_output_views_minus1[i]);
                            for (ulong j = 0; j <= vui_mvc_num_target_output_views_minus1[i]; j++)
                            {
                                bw.WriteUe(vui_mvc_view_id[i][j]);
                            }
                            bw.SetBits(vui_mvc_timing_info_present_flag[i] ? 1 : 0, 1);
                            if (vui_mvc_timing_info_present_flag[i])
                            {
                                bw.SetBits(vui_mvc_num_units_in_tick[i], 32);
                                bw.SetBits(vui_mvc_time_scale[i], 32);
                                bw.SetBits(vui_mvc_fixed_frame_rate_flag[i] ? 1 : 0, 1);
                            }
                            bw.SetBits(vui_mvc_nal_hrd_parameters_present_flag[i] ? 1 : 0, 1);
                            if (vui_mvc_nal_hrd_parameters_present_flag[i])
                            {
                                vui_mvc_nal_hrd_parameters[i].GetBuffer(bw);
                            }
                            bw.SetBits(vui_mvc_vcl_hrd_parameters_present_flag[i] ? 1 : 0, 1);
                            if (vui_mvc_vcl_hrd_parameters_present_flag[i])
                            {
                                vui_mvc_vcl_hrd_parameters[i].GetBuffer(bw);
                            }
                            if (vui_mvc_nal_hrd_parameters_present_flag[i] || vui_mvc_vcl_hrd_parameters_present_flag[i])
                            {
                                // low_delay_hrd_flag is written as 0 whatever value Load read.
                                bw.SetBits(0, 1);
                            }
                            bw.SetBits(vui_mvc_pic_struct_present_flag[i] ? 1 : 0, 1);
                        }
                    }
                }
                #endregion Create SPS
            }

            /// <summary>
            /// Supplemental enhancement information RBSP.
            /// </summary>
            public class sei_rbsp : rbsp_with_vui
            {
                /// <summary>
                /// Presents if sei_message_list has pic_timing item.
                /// </summary>
                public bool time_set;

                /// <summary>
                /// cpb_removal_delay, dpb_output_delay: These are used to derive picture timestamps only.
                /// The number of bits used to represent these syntax elements is given by 
                /// cpb_removal_delay_length_minus1 and dpb_output_delay_length_minus1.
                /// </summary>
                public bool delays_set;

                /// <summary>
                /// HRD parameter.
                /// </summary>
                public ulong cpb_removal_delay;
                
                /// <summary>
                /// Is used to compute the DPB output time of the picture.
                /// </summary>
                public ulong dpb_output_delay;

                /// <summary>
                /// Specified according to Table D-1. 
                /// Each Clock Timestamp Field that may be represented when pic_struct indicates the presence of zero to two additional Clock Timestamp fields.
                /// </summary>
                public byte pic_struct;
                
                /// <summary>
                /// Specifies the number of clock timestamp syntax structures that may be present.
                /// Equal NumClockTS derived from pic_struct.
                /// </summary>
                public int num_clock_TS;
                
                /// <summary>
                /// Specified non-VCLNAL units.
                /// (Supplemental enhanced information)
                /// Supplemental enhancement information (SEI) contains information that is not necessary to decode the samples of coded pictures from VCL NAL units.
                /// </summary>
                public List<sei_message> sei_message_list;

                /// <summary>
                /// Initializes a new instance of the sei_rbsp with specified <see cref="nal_unit"/>.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public sei_rbsp(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                    : base(unit, vui_parameters)
                {
                }
                
                /// <summary>
                /// Initializes all members and calculates their values.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public override void Load(nal_unit unit)
                {
                    // A new list each time Load runs, so reparsing the same unit does not add to
                    // an earlier list.
                    sei_message_list = new List<sei_message>();
                    bool first = true;
                    // Messages are parsed until no RBSP data is left. A read past the end throws
                    // UeofException, which ends the list and keeps the messages parsed so far.
                    try
                    {
                        do
                        {
                            sei_message message = new sei_message(unit, vui_parameters);
                            // Only the first message with picture timing fills these summary
                            // fields. Picture timing nested in an MVC scalable nesting message
                            // sits in mvc_scalable_nesting_value, so it does not set time_set
                            // here.
                            if (first && message.pic_timing_value != null)
                            {
                                time_set = true;
                                cpb_removal_delay = message.pic_timing_value.cpb_removal_delay;
                                dpb_output_delay = message.pic_timing_value.dpb_output_delay;
                                delays_set = message.pic_timing_value.delays_set;
                                pic_struct = message.pic_timing_value.pic_struct;
                                num_clock_TS = message.pic_timing_value.NumClockTS;
                                first = false;
                            }
                            sei_message_list.Add(message);
                        }
                        while (unit.bitReader.MoreRbspData);
                    }
                    catch (UeofException)
                    {
                    }
                }

                /// <summary>
                /// Specifying some useful for HRD procedures.
                /// </summary>
                public class sei_message : rbsp_with_vui
                {
                    public sei_message(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                        : base(unit, vui_parameters)
                    {
                    }

                    public buffering_period buffering_period_value;
                    public pic_timing pic_timing_value;
                    public mvc_scalable_nesting mvc_scalable_nesting_value;

                    /// <summary>
                    /// Initializes all members and calculates their values.
                    /// </summary>
                    /// <param name="unit">Nal unit, containing RBSP</param>
                    public override void Load(nal_unit unit)
                    {
                        // Each byte of 0xFF adds 255 and continues, so the bytes FF FF 05 give
                        // 515. A single byte below 255 is the whole value.
                        byte bitValue;
                        int payloadType = 0;
                        do
                        {
                            bitValue = (byte)unit.bitReader.GetBits(8);
                            payloadType += bitValue;
                        }
                        while (bitValue == 0xff);
                        // The size is coded the same way as the type and counts payload bytes, not
                        // bits.
                        int payloadSize = 0;
                        do
                        {
                            bitValue = (byte)unit.bitReader.GetBits(8);
                            payloadSize += bitValue;
                        }
                        while (bitValue == 0xff);
                        // Only types 0, 1 and 37 are parsed. Their parsers read their own syntax
                        // and do not use payloadSize, so they stop where their syntax ends, not at
                        // the declared size.
                        switch (payloadType)
                        {
                            case 0: // Buffering period.
                                buffering_period_value = new buffering_period(unit, vui_parameters);
                                break;
                            case 1: // Picture timing.
                                pic_timing_value = new pic_timing(unit, vui_parameters);
                                break;
                            case 37: // MVC scalable nesting sei
                                mvc_scalable_nesting_value = new mvc_scalable_nesting(unit, vui_parameters);
                                break;
                            default:
                                // payloadSize counts bytes, so it is multiplied by eight for
                                // SkipBits.
                                unit.bitReader.SkipBits(payloadSize * 8);
                                break;
                        }
                        // A parsed payload ends with padding bits up to the next byte boundary,
                        // where the next message starts.
                        if (unit.bitReader.bufferPosAdditional > 0)
                        {
                            unit.bitReader.SkipBits(8 - unit.bitReader.bufferPosAdditional);
                        }
                    }

                    /// <summary>
                    /// Contains two key HRD parameters: initial_cpb_removal_delay and initial_cpb_removal_delay_offset.
                    /// </summary>
                    public class buffering_period : rbsp_with_vui
                    {
                        public buffering_period(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                            : base(unit, vui_parameters)
                        {
                        }

                        /// <summary>
                        /// Identifies the sequence parameter set for the coded video sequence.
                        /// </summary>
                        public ulong seq_parameter_set_id;

                        /// <summary>
                        /// Specifies the default initial coded picture buffer removal delay for SchedSelIdx.
                        /// </summary>
                        public long[] initial_cpb_removal_delay;
                        
                        /// <summary>
                        /// Specifies the default initial coded picture buffer removal delay offset for SchedSelIdx.
                        /// </summary>
                        public long[] initial_cpb_removal_delay_offset;

                        public override void Load(nal_unit unit)
                        {
                            // Both lists stay null when neither HRD is present, so the public
                            // arrays stay null as well.
                            List<long> init_cpb = null;
                            List<long> init_cpb_offset = null;
                            seq_parameter_set_id = unit.bitReader.GetUe();
                            // NAL values come first, then VCL values, appended to the same lists.
                            // With both HRDs present, the arrays hold the NAL schedules followed
                            // by the VCL schedules.
                            if (vui_parameters.nal_hrd_parameters_present_flag)
                            {
                                if (init_cpb == null)
                                {
                                    init_cpb = new List<long>();
                                }
                                if (init_cpb_offset == null)
                                {
                                    init_cpb_offset = new List<long>();
                                }
                                // Number of bits used to represent initial_cpb_removal_delay and initial_cpb_removal_delay_offset.
                                byte initial_cpb_removal_delay_length = (byte)(vui_parameters.nal_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                // The stored value is the width minus one. Example: a stored 23
                                // gives 24 bits.
                                for (ulong SchedSelIdx = 0; SchedSelIdx <= vui_parameters.nal_hrd_parameters.cpb_cnt_minus1; SchedSelIdx++)
                                {
                                    // The delay and its offset use the same width. Both values are
                                    // read in pairs, one pair per schedule.
                                    init_cpb.Add((long)unit.bitReader.GetBits(initial_cpb_removal_delay_length));
                                    init_cpb_offset.Add((long)unit.bitReader.GetBits(initial_cpb_removal_delay_length));
                                }
                            }
                            if (vui_parameters.vcl_hrd_parameters_present_flag)
                            {
                                if (init_cpb == null)
                                {
                                    init_cpb = new List<long>();
                                }
                                if (init_cpb_offset == null)
                                {
                                    init_cpb_offset = new List<long>();
                                }
                                // Number of bits used to represent initial_cpb_removal_delay and initial_cpb_removal_delay_offset.
                                byte initial_cpb_removal_delay_length = (byte)(vui_parameters.vcl_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                // The VCL loop uses the VCL HRD's own count and width, which can
                                // differ from the NAL ones.
                                for (ulong SchedSelIdx = 0; SchedSelIdx <= vui_parameters.vcl_hrd_parameters.cpb_cnt_minus1; SchedSelIdx++)
                                {
                                    init_cpb.Add((long)unit.bitReader.GetBits(initial_cpb_removal_delay_length));
                                    init_cpb_offset.Add((long)unit.bitReader.GetBits(initial_cpb_removal_delay_length));
                                }
                            }
                            if (init_cpb != null)
                            {
                                initial_cpb_removal_delay = init_cpb.ToArray();
                            }
                            if (init_cpb_offset != null)
                            {
                                initial_cpb_removal_delay_offset = init_cpb_offset.ToArray();
                            }
                        }
                    }

                    /// <summary>
                    /// Contains the CPB and DPB delays and the clock timestamps of a picture.
                    /// </summary>
                    public class pic_timing : rbsp_with_vui
                    {
                        /// <summary>
                        /// Specifies how many clock ticks to wait after removal of the access unit with the latest buffering period before removing this access unit from the CPB.
                        /// </summary>
                        public ulong cpb_removal_delay;
                        
                        /// <summary>
                        /// Is used to compute the DPB output time of the picture.
                        /// </summary>
                        public ulong dpb_output_delay;
                        
                        /// <summary>
                        /// Indicates whether picture timing SEI message 
                        /// with the syntax dpb_output_delay and cpb_removal_delay has 
                        /// been specified.
                        /// </summary>
                        public bool delays_set;
                        
                        /// <summary>
                        /// Indicates whether a picture should be displayed as a 
                        /// frame or as one or more fields.
                        /// </summary>
                        public byte pic_struct;

                        /// <summary>
                        /// pic_struct Variable  Number of clock timestamps NumClockTS .
                        /// </summary>
                        public int NumClockTS;

                        /// <summary>
                        /// Array of elements described in SEI pic_timing structure, see Table D-1.
                        /// </summary>
                        public pic_timing_loop[] pic_timings;

                        /// <summary>
                        /// Gets the time frame that displayed.
                        /// </summary>
                        public TimeWithFrames GetTime()
                        {
                            // With no clock timestamp loops, as when pic_struct_present_flag is 0
                            // or pic_struct is above 8, there is no time to report.
                            if (pic_timings == null || pic_timings.Length == 0)
                            {
                                return null;
                            }
                            // Uses the first clock timestamp only. When full_timestamp_flag was 0
                            // and some flags were absent, the missing fields read as zero.
                            return new TimeWithFrames(pic_timings[0].hours_value, pic_timings[0].minutes_value, pic_timings[0].seconds_value, pic_timings[0].n_frames);
                        }

                        private int GetNumClockTS(byte pic_struct)
                        {
                            // The number of clock timestamps follows pic_struct: one per field or
                            // frame, two for field pairs and frame doubling, three for field
                            // triplets and frame tripling. Values 9 to 15 give 0.
                            switch (pic_struct)
                            {
                                case 0: // Frame.
                                case 1: // Top field.
                                case 2: // Bottom field.
                                    return 1;
                                case 3: // Top bottom.
                                case 4: // Bottom top.
                                case 7: // Double Frame.
                                    return 2;
                                case 5: // Top bottom top.
                                case 6: // Bottom top bottom.
                                case 8: // Triple Frame.
                                    return 3;
                            }
                            return 0;
                        }

                        public pic_timing(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                            : base(unit, vui_parameters)
                        {
                            this.vui_parameters = vui_parameters;
                        }
                        /// <summary>
                        /// Reads the CPB and DPB delays and the clock timestamps.
                        /// </summary>
                        public override void Load(nal_unit unit)
                        {
                            #region Presence of timing.
                            if (vui_parameters.nal_hrd_parameters_present_flag ||
                                vui_parameters.vcl_hrd_parameters_present_flag)
                            {
                                // The NAL HRD widths win when present, otherwise the VCL ones. A
                                // stored length of 23 means a 24-bit field.
                                byte cpb_removal_delay_length = (byte)(
                                    vui_parameters.nal_hrd_parameters_present_flag ? vui_parameters.nal_hrd_parameters.cpb_removal_delay_length_minus1 + 1 :
                                    vui_parameters.vcl_hrd_parameters_present_flag ? vui_parameters.vcl_hrd_parameters.cpb_removal_delay_length_minus1 + 1 : 24);
                                byte dpb_output_delay_length = (byte)(
                                    vui_parameters.nal_hrd_parameters_present_flag ? vui_parameters.nal_hrd_parameters.dpb_output_delay_length_minus1 + 1 :
                                    vui_parameters.vcl_hrd_parameters_present_flag ? vui_parameters.vcl_hrd_parameters.dpb_output_delay_length_minus1 + 1 : 24);
                                cpb_removal_delay = unit.bitReader.GetBits(cpb_removal_delay_length);
                                dpb_output_delay = unit.bitReader.GetBits(dpb_output_delay_length);
                                // delays_set tells sei_rbsp and ParseRbspes whether
                                // cpb_removal_delay and dpb_output_delay came from the stream or
                                // are default zeros.
                                delays_set = true;
                            }
                            #endregion Presence of timing.
                            #region Presence of timing structure.
                            if (vui_parameters.pic_struct_present_flag)
                            {
                                // pic_struct takes four bits and sets the number of timestamp
                                // loops: pic_struct 3 gives two loops, 8 gives three. A pic_struct
                                // of 9 or more gives an empty array.
                                pic_struct = (byte)unit.bitReader.GetBits(4);
                                NumClockTS = GetNumClockTS(pic_struct);
                                pic_timings = new pic_timing_loop[NumClockTS];
                                for (int i = 0; i < NumClockTS; i++)
                                {
                                    pic_timings[i] = new pic_timing_loop(unit, vui_parameters);
                                }
                            }
                            #endregion Presence of timing structure.
                        }

                        public class pic_timing_loop : rbsp_with_vui
                        {
                            /// <summary>
                            /// Presents if the next items are presented.
                            /// </summary>
                            public bool clock_timestamp_flag;

                            /// <summary>
                            /// Field scanning format of source content when pic_struct indicates a frame.
                            /// 0	progressive	 
                            /// 1	interlaced	 
                            /// 2	unknown	 
                            /// 3	reserved
                            /// </summary>
                            public byte ct_type;
                            
                            /// <summary>
                            /// Guides interpretation of the clock timestamp.
                            /// </summary>
                            public bool nuit_field_based_flag;

                            /// <summary>
                            /// Specifies the method of dropping n_frames values.
                            /// </summary>
                            public byte counting_type;

                            /// <summary>
                            /// Specifies the presence of all time items.
                            /// </summary>
                            public bool full_timestamp_flag;
                            public bool discontinuity_flag;
                            public bool cnt_dropped_flag;
                            
                            /// <summary>
                            /// Specifies the frame count of the clock timestamp.
                            /// </summary>
                            public byte n_frames;

                            /// <summary>
                            /// specify the value of the clock timestamp.
                            /// </summary>
                            public byte seconds_value;

                            /// <summary>
                            /// specify the value of the clock timestamp.
                            /// </summary>
                            public byte minutes_value;

                            /// <summary>
                            /// specify the value of the clock timestamp.
                            /// </summary>
                            public byte hours_value;

                            /// <summary>
                            /// specify the value of the clock timestamp.
                            /// </summary>
                            public bool seconds_flag;

                            /// <summary>
                            /// specify the value of the clock timestamp.
                            /// </summary>
                            public bool minutes_flag;

                            /// <summary>
                            /// specify the value of the clock timestamp.
                            /// </summary>
                            public bool hours_flag;

                            public byte time_offset_length;
                            public long time_offset;

                            /// <summary>
                            /// A length of 1 with data_original 0 stands for a clock timestamp flag
                            /// of 0. ParseRbspes then writes back that single zero bit.
                            /// </summary>
                            public byte data_original_length = 1;
                            public long time_offset_original;
                            public ulong data_original;

                            public pic_timing_loop(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                                : base(unit, vui_parameters)
                            {
                                this.vui_parameters = vui_parameters;
                            }

                            public override void Load(nal_unit unit)
                            {
                                // When the flag is 0, nothing more is read, and time_offset_length
                                // stays at its default of 0.
                                clock_timestamp_flag = unit.bitReader.GetBits(1) == 1;
                                if (clock_timestamp_flag)
                                {
                                    // data_original records the raw clock timestamp bits, except
                                    // time_offset, so that ParseRbspes can write them back
                                    // unchanged. data_original_length counts those bits, here 20:
                                    // the flag plus the 19 bits captured next.
                                    data_original_length = 4 + 16;

                                    // The leading 1 stands for clock_timestamp_flag itself, which
                                    // has already been consumed.
                                    data_original = (ulong)1 << 19;
                                    // NextBits serves as a peek: the GetBits calls below read the
                                    // same 19 bits, namely ct_type 2, nuit_field_based_flag 1,
                                    // counting_type 5, three one-bit flags and n_frames 8.
                                    data_original |= unit.bitReader.NextBits(19);

                                    ct_type = (byte)unit.bitReader.GetBits(2);
                                    nuit_field_based_flag = unit.bitReader.GetBits(1) == 1;
                                    counting_type = (byte)unit.bitReader.GetBits(5);
                                    full_timestamp_flag = unit.bitReader.GetBits(1) == 1;
                                    discontinuity_flag = unit.bitReader.GetBits(1) == 1;
                                    cnt_dropped_flag = unit.bitReader.GetBits(1) == 1;
                                    n_frames = (byte)unit.bitReader.GetBits(8);
                                    if (full_timestamp_flag)
                                    {
                                        // Seventeen more bits: seconds 6, minutes 6 and hours 5,
                                        // for a total of 37.
                                        data_original_length += 2 + 15;
                                        data_original <<= 17;
                                        data_original |= unit.bitReader.NextBits(17);

                                        seconds_value = (byte)unit.bitReader.GetBits(6);
                                        minutes_value = (byte)unit.bitReader.GetBits(6);
                                        hours_value = (byte)unit.bitReader.GetBits(5);
                                    }
                                    else
                                    {
                                        // Only seconds_flag is captured at this level. Each nested
                                        // level adds its value and the next flag: 7 bits for
                                        // seconds, 7 for minutes and 5 for hours. With all three
                                        // present the total is 20 + 1 + 7 + 7 + 5 = 40 bits.
                                        data_original_length += 1;
                                        data_original <<= 1;
                                        data_original |= unit.bitReader.NextBits(1);

                                        seconds_flag = unit.bitReader.GetBits(1) == 1;
                                        if (seconds_flag)
                                        {
                                            data_original_length += 7;
                                            data_original <<= 7;
                                            data_original |= unit.bitReader.NextBits(7);

                                            seconds_value = (byte)unit.bitReader.GetBits(6);

                                            minutes_flag = unit.bitReader.GetBits(1) == 1;
                                            if (minutes_flag)
                                            {
                                                data_original_length += 7;
                                                data_original <<= 7;
                                                data_original |= unit.bitReader.NextBits(7);

                                                minutes_value = (byte)unit.bitReader.GetBits(6);

                                                hours_flag = unit.bitReader.GetBits(1) == 1;
                                                if (hours_flag)
                                                {
                                                    data_original_length += 5;
                                                    data_original <<= 5;
                                                    data_original |= unit.bitReader.NextBits(5);

                                                    hours_value = (byte)unit.bitReader.GetBits(5);
                                                }
                                            }
                                        }
                                    }
                                    // time_offset is not part of data_original. It is kept as
                                    // time_offset_original and written separately with
                                    // time_offset_length bits. A length of 24 is used when neither
                                    // HRD is present.
                                    time_offset_length = vui_parameters.nal_hrd_parameters_present_flag ?
                                        vui_parameters.nal_hrd_parameters.time_offset_length :
                                            vui_parameters.vcl_hrd_parameters_present_flag ?
                                            vui_parameters.vcl_hrd_parameters.time_offset_length : (byte)24;
                                    // Ignore if time_offset_length is 0.
                                    if (time_offset_length > 0)
                                    {
                                        time_offset = (long)unit.bitReader.GetBits(time_offset_length);
                                        time_offset_original = time_offset;

                                        // Tests the top bit of the field. With a 24-bit field,
                                        // 0xFFFFFE has bit 23 set and the line below turns it into
                                        // −2. time_offset_original keeps the unsigned bits for
                                        // writing back.
                                        if ((time_offset & ((long)1 << (time_offset_length - 1))) != 0)
                                        {
                                            // Sign extension.
                                            time_offset = -(((~time_offset) & (((long)1 << time_offset_length) - 1)) + 1);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    public class mvc_scalable_nesting : rbsp_with_vui
                    {
                        public mvc_scalable_nesting(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                            : base(unit, vui_parameters)
                        { }

                        public bool operation_point_flag;
                        public bool all_view_components_in_au_flag;
                        public ulong num_view_components_minus1;
                        public ushort[] sei_view_id;
                        public ulong num_view_components_op_minus1;
                        public ushort[] sei_op_view_id;
                        public byte sei_op_temporal_id;

                        public sei_message message;

                        public override void Load(nal_unit unit)
                        {
                            // With operation_point_flag 0 the message addresses view components,
                            // either all of them or a listed set. With 1 it addresses an operation
                            // point by view ids and temporal id.
                            operation_point_flag = unit.bitReader.GetBits(1) == 1;
                            if (!operation_point_flag)
                            {
                                all_view_components_in_au_flag = unit.bitReader.GetBits(1) == 1;
                                if (!all_view_components_in_au_flag)
                                {
                                    num_view_components_minus1 = unit.bitReader.GetUe();
                                    sei_view_id = new ushort[CheckedCount(unit.bitReader, num_view_components_minus1 + 1)];
                                    for (ulong i = 0; i <= num_view_components_minus1; i++)
                                    {
                                        sei_view_id[i] = (ushort)unit.bitReader.GetBits(10);
                                    }
                                }
                            }
                            else
                            {
                                num_view_components_op_minus1 = unit.bitReader.GetUe();
                                sei_op_view_id = new ushort[CheckedCount(unit.bitReader, num_view_components_op_minus1 + 1)];
                                for (ulong i = 0; i <= num_view_components_op_minus1; i++)
                                {
                                    sei_op_view_id[i] = (ushort)unit.bitReader.GetBits(10);
                                }
                                sei_op_temporal_id = (byte)unit.bitReader.GetBits(3);
                            }
                            // The nested message starts at the next byte boundary, so the leftover
                            // bits of the current byte are skipped first.
                            if (unit.bitReader.bufferPosAdditional > 0)
                            {
                                unit.bitReader.SkipBits(8 - unit.bitReader.bufferPosAdditional);
                            }
                            // The nested message is parsed as a full sei_message with its own type
                            // and size bytes. ParseRbspes looks inside it for pic_timing_value.
                            message = new sei_message(unit, vui_parameters);
                        }

                        /// <summary>
                        /// Rewrites the nesting header as parsed and replaces the nested message
                        /// with payloadType 5 and payloadSize 16, followed by 16 zero bytes. The
                        /// picture timing the message carried is dropped, while the view selection
                        /// stays.
                        /// </summary>
                        public byte[] GetBufferWithOutInnerMessage()
                        {
                            BitWriter bw = new BitWriter();
                            bw.SetBits(operation_point_flag ? 1 : 0, 1);
                            if (!operation_point_flag)
                            {
                                bw.SetBits(all_view_components_in_au_flag ? 1 : 0, 1);
                                if (!all_view_components_in_au_flag)
                                {
                                    bw.WriteUe(num_view_components_minus1);
                                    for (ulong i = 0; i <= num_view_components_minus1; i++)
                                    {
                                        bw.SetBits(sei_view_id[i], 10);
                                    }
                                }
                            }
                            else
                            {
                                bw.WriteUe(num_view_components_op_minus1);
                                for (ulong i = 0; i <= num_view_components_op_minus1; i++)
                                {
                                    bw.SetBits(sei_op_view_id[i], 10);
                                }
                                bw.SetBits(sei_op_temporal_id, 3);
                            }
                            bw.Compensate();
                            bw.SetBits(5, 8);
                            bw.SetBits(16, 8);
                            bw.FillByByte(0, 16);
                            return bw.GetBuffer();
                        }
                    }
                }
            }

            /// <summary>
            /// Supplies video usability information.
            /// </summary>
            public abstract class rbsp_with_vui
            {
                /// <summary>
                /// VUI parameters of the active sequence parameter set.
                /// </summary>
                protected seq_parameter_set_rbsp.vui_parameters vui_parameters;

                /// <summary>
                /// Initializes all members and calculates their values.
                /// </summary>
                /// <param name="unit">Nal unit, containing RBSP</param>
                public abstract void Load(nal_unit unit);

                /// <summary>
                /// Initializes a new instance with the specified VUI parameters and reads it from the nal unit.
                /// </summary>
                public rbsp_with_vui(nal_unit unit, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                {
                    // vui_parameters is set before Load runs because the subclasses read HRD
                    // presence, field widths and pic_struct_present_flag from it. Callers must
                    // pass the VUI in effect; a null value fails as soon as a buffering period or
                    // picture timing payload is parsed.
                    this.vui_parameters = vui_parameters;
                    Load(unit);
                }
            }

            /// <summary>
            /// Network abstraction layer unit with its start code and a reader over its unescaped payload.
            /// </summary>
            public class nal_unit
            {
                public byte nal_ref_idc;
                public byte nal_unit_type;

                public byte before0count;
                public byte[] inArray;
                public BitArrayReader bitReader;

                /// <summary>
                /// Removes emulation prevention bytes from the part of the unit after the header,
                /// so the bit reader sees plain RBSP. For example, payload bytes 25 00 00 03 01
                /// become 25 00 00 01.
                /// </summary>
                private byte[] Clear003(byte[] inArray, int startIndex)
                {
                    byte[] outArray = new byte[inArray.Length];
                    int outIndex = 0;
                    for (int i = startIndex; i < inArray.Length; i++)
                    {
                        // The test looks at source positions, so a 03 that follows two zero bytes
                        // is dropped. A second 03 directly after the first is kept, because the
                        // byte before it is 03, not zero.
                        if (!(i > 1 &&
                            inArray[i] == 3 && inArray[i - 1] == 0 && inArray[i - 2] == 0))
                        {
                            outArray[outIndex++] = inArray[i];
                        }
                    }
                    // Shrinks the array to the bytes kept, which is fewer than the input by the
                    // header bytes plus each removed 03.
                    Array.Resize(ref outArray, outIndex);
                    return outArray;
                }

                /// <summary>
                /// Initializes a new instance of the nal_unit with specified <see cref="inArray"/>.
                /// </summary>
                /// <param name="inArray">Nal unit, containing RBSP</param>
                public nal_unit(byte[] inArray)
                {
                    this.inArray = inArray;
                    // A 01 at index 2 means a three-byte start code with the header at index 3;
                    // otherwise a four-byte start code is assumed, with the header at index 4.
                    // Units must therefore start with one of these two start codes.
                    int i = (inArray[2] == 1) ? 3 : 4;
                    // Counts the zero bytes before 01, so 2 or 3. The rebuilt SEI and SPS units
                    // reuse it to keep the source's start-code length.
                    before0count = (byte)(i - 1);
                    // A header byte of 0x67 gives nal_ref_idc 3 and nal_unit_type 7, an SPS. The
                    // forbidden zero bit is not checked.
                    nal_ref_idc = (byte)((inArray[i] >> 5) & 3);
                    nal_unit_type = (byte)(inArray[i] & 31);
                    // The reader covers only the unescaped payload after the header byte, so
                    // bitReader.buffer[0] is the first payload byte. For an SEI that is its first
                    // payloadType byte.
                    bitReader = new BitArrayReader(Clear003(inArray, i + 1));
                }
            }

            /// <summary>
            /// Contains frame_info.
            /// </summary>
            class frame_info
            {
                /// <summary>
                /// Either parsed from an access unit delimiter or derived from the first slice, so
                /// it is set for every access unit that has a slice.
                /// </summary>
                public access_unit_delimiter_rbsp access_unit_delimiter;
                public seq_parameter_set_rbsp seq_parameter_set;
                public pic_parameter_set_rbsp pic_parameter_set;
                public slice_header sliceheader;
                public List<sei_rbsp> sei;
                /// <summary>
                /// Byte length and offset of the access unit in the source, as measured by
                /// FillBuffer.
                /// </summary>
                public long size;
                public long offset;
                /// <summary>
                /// Decode and presentation indexes in field units, two per frame, set by GetNextGOP
                /// from SEI delays or from the frame's position in the GOP.
                /// </summary>
                public long d_index;
                public long p_index;
                /// <summary>
                /// Set by ParseRbspes. video_sequence reads it only from a GOP's first frame.
                /// </summary>
                public bool needCorrect;
                /// <summary>
                /// The concatenated original bytes of every unit, start codes included.
                /// </summary>
                public byte[] inArray;
                /// <summary>
                /// The bytes Load writes: rebuilt units when the frame is corrected, otherwise the
                /// same array as inArray.
                /// </summary>
                public byte[] correctedArray;

                public byte pic_struct
                {
                    get
                    {
                        // The first SEI with picture timing decides. Without one, the slice
                        // header's field flag gives 1 for a field and 0 for a frame, and 255 marks
                        // a frame with neither source.
                        if (sei != null)
                        {
                            foreach (sei_rbsp cur_sei in sei)
                            {
                                if (cur_sei.time_set)
                                {
                                    return cur_sei.pic_struct;
                                }
                            }
                        }
                        if (sliceheader != null)
                        {
                            if (sliceheader.field_pic_flag)
                            {
                                return 1;
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        // 255 is outside the pic_struct range, so DeltaTfiDivisor falls back to
                        // its default of 2.
                        return 255;
                    }
                }

                public byte DeltaTfiDivisor
                {
                    get
                    {
                        // Gives the number of field periods the picture occupies: 1 for a single
                        // field, 2 for a frame or field pair, 3 for a triplet, 4 for frame
                        // doubling and 6 for tripling. GetNextGOP adds it to dts_offset after each
                        // frame, so a plain frame advances the decode index by 2.
                        switch (pic_struct)
                        {
                            case 1: // Field.
                            case 2:
                                return 1;
                            case 0: // Frame or field pair.
                            case 3:
                            case 4:
                                return 2;
                            case 5: // Field triplet.
                            case 6:
                                return 3;
                            case 7: // Frame doubling.
                                return 4;
                            case 8: // Frame tripling.
                                return 6;
                        }
                        return 2;
                    }
                }

                public byte MuiPicType
                {
                    get
                    {
                        // For a field, primary_pic_type 2 with pic_struct 1 gives 2 × 2 + 1 + 3 =
                        // 8. Frames and field pairs give primary_pic_type + 1, so values 1 to 3.
                        // This needs access_unit_delimiter to be set.
                        if ((pic_struct == 1) || (pic_struct == 2))
                        {
                            return (byte)(access_unit_delimiter.primary_pic_type * 2 + pic_struct + 3);
                        }
                        else
                        {
                            return (byte)(access_unit_delimiter.primary_pic_type + 1);
                        }
                    }
                }

                public TimeWithFrames time
                {
                    get
                    {
                        // Returns the first clock timestamp found in any SEI message, in list
                        // order. Nested picture timing is not searched.
                        if (sei != null)
                        {
                            foreach (sei_rbsp cur_sei in sei)
                            {
                                if (cur_sei.sei_message_list != null)
                                {
                                    foreach (var sei_message in cur_sei.sei_message_list)
                                    {
                                        if (sei_message.pic_timing_value != null)
                                        {
                                            TimeWithFrames timeWithFrames = sei_message.pic_timing_value.GetTime();
                                            if (timeWithFrames != null)
                                            {
                                                return timeWithFrames;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // A frame without a clock timestamp gets 00:00:00:00 rather than null.
                        return new TimeWithFrames();
                    }
                }
            }

            /// <summary>
            /// Processes GOPs.
            /// </summary>
            private class GOPsMaker
            {
                /// <summary>
                /// Current fill position in the buffer.
                /// </summary>
                private int bufferPosition;
                
                /// <summary>
                /// Presentation index of the last timed frame.
                /// </summary>
                private long offset_p;

                /// <summary>
                /// Decoding index of the GOP start.
                /// </summary>
                private long start_gop;
                
                /// <summary>
                /// Decoding offset within the GOP, in field units.
                /// </summary>
                private int dts_offset;
                
                /// <summary>
                /// Calculated during loading seq_parameter_set_rbsp.
                /// </summary>
                private ulong initial_cpb_removal_delay;
                
                /// <summary>
                /// Source stream.
                /// </summary>
                private BufferedStream bsr;
                
                /// <summary>
                /// Initial buffer length and buffer growth step.
                /// </summary>
                private const int bufferInitLength = 1048576, 
                                  bufferAddLength = 102400;
                
                /// <summary>
                /// Rewrites the stream even if it already meets its HRD.
                /// </summary>
                private bool correctInAnyCase;
                
                /// <summary>
                /// Starts at 1 MiB and grows by 100 KiB at a time whenever an access unit fills the
                /// buffer. The buffer keeps its largest size for the rest of the pass.
                /// </summary>
                private int bufferCurrentLength = bufferInitLength;
                
                private byte[] buffer = new byte[bufferInitLength];
                
                private long start_d = -4;

                private class FrameNals
                {
                    /// <summary>
                    /// The units of one access unit, each with its start code and unescaped reader.
                    /// </summary>
                    public List<nal_unit> rbspes;
                    public long offset;
                    public long size;
                    /// <summary>
                    /// Set when the access unit carries an SPS (type 7 or 15). That is what ends
                    /// one GOP and starts the next.
                    /// </summary>
                    public bool GOPstart;
                    public byte frameType;
                    /// <summary>
                    /// For an anchor, the number of non-anchor frames after it before the next
                    /// anchor. Non-anchors get −1, which makes their presentation offset
                    /// (BAfterCount + 1) × 2 equal 0.
                    /// </summary>
                    public int BAfterCount;
                    /// <summary>
                    /// True when the last unit is end of sequence or end of stream. It stops the
                    /// first call from keeping a lone frame as the next GOP's start.
                    /// </summary>
                    public bool end_of_stream;
                }

                /// <summary>
                /// First frame of the next GOP, read ahead.
                /// </summary>
                private FrameNals buffered_frame_nals;
                
                /// <summary>
                /// Contains all FrameNals from one GOP.
                /// </summary>
                private List<FrameNals> GOPFrames;

                /// <summary>
                /// The VUI of the SPS in the current GOP's first frame. It is null until the first
                /// GOP's first frame has been parsed, so that frame reads the VUI from its own SPS
                /// instead.
                /// </summary>
                private seq_parameter_set_rbsp.vui_parameters vui_parameters;

                private bool FillBuffer(BufferedStream bsr, out long offset, out long size)
                {
                    // bsr.Position and bsr.Length are taken once, and the local position advances
                    // with each byte read, so the loop does not query the stream for every byte.
                    long position = bsr.Position;
                    long length = bsr.Length;
                    // The unit's offset is the stream position minus the bytes already in the
                    // buffer. After a previous call, 5 carried bytes give an offset 5 bytes back,
                    // at the carried start code.
                    offset = position - bufferPosition;
                    while (position < length)
                    {
                        // Grows the buffer only when full. Array.Resize copies the contents, so
                        // large access units cost one copy per 100 KiB step.
                        if (bufferPosition == bufferCurrentLength)
                        {
                            bufferCurrentLength += bufferAddLength;
                            Array.Resize(ref buffer, bufferCurrentLength);
                        }
                        // The position-versus-length test runs before each read, so ReadByte never
                        // returns its end-of-stream −1 here and the cast always gets a real byte.
                        buffer[bufferPosition] = (byte)bsr.ReadByte();
                        position++;
                        // The requirement that bufferPosition exceed 4 skips the start code at the
                        // head of the buffer, so the file's first delimiter does not end its own
                        // unit. With 5 carried bytes, the carried start code cannot match either,
                        // since it sits at indexes 0 to 3.
                        if ((bufferPosition > 4) &&
                            (buffer[bufferPosition - 4] == '\0') &&
                            (buffer[bufferPosition - 3] == '\0') &&
                            (buffer[bufferPosition - 2] == '\0') &&
                            (buffer[bufferPosition - 1] == '\x1'))
                        {
                            // Only a byte of exactly 9 or 24 after 00 00 00 01 ends the unit: 9 is
                            // an access unit delimiter with nal_ref_idc 0, and 24 is NAL type 24
                            // with nal_ref_idc 0. A delimiter after a three-byte start code does
                            // not match.
                            if ((buffer[bufferPosition] == 9) || 
                                (buffer[bufferPosition] == 24))
                            {
                                bufferPosition++;
                                // Excludes the five bytes of the next unit's start code and
                                // delimiter. If a match ends at index 104 with offset 0,
                                // bufferPosition becomes 105 and size is 105 − 5 = 100, covering
                                // bytes 0 to 99.
                                size = bsr.Position - offset - 5;
                                return true;
                            }
                        }
                        bufferPosition++;
                    }
                    // At the end of the stream the whole remainder belongs to this unit.
                    size = bsr.Position - offset;
                    // false means the end of the stream was reached.
                    return false;
                }

                private bool GetNextAccessUnit(BufferedStream bsr, out List<nal_unit> rbspes, out long offset, out long size)
                {
                    bool retValue = FillBuffer(bsr, out offset, out size);
                    
                    // Initializes a new instance of the rbspes.
                    rbspes = new List<nal_unit>();

                    // pos0 starts at 0, so the first NAL unit keeps the start code at the head of
                    // the buffer.
                    int pos0 = 0,
                        pos1 = 0,
                        curLength=0;

                    byte[] curArray;

                    // Splits the buffer at every start code found after the first one.
                    for (int i = 5; i < bufferPosition - 3; i++)
                    {
                        // Scanning from index 5 skips the start code at the head of the buffer.
                        // When the fill ended at a delimiter, the last match is the next unit's
                        // start code at bufferPosition − 5, so the final NAL unit closes there and
                        // the five carried bytes are not added.
                        if ((buffer[i] == 0) &&
                            (buffer[i + 1] == 0) &&
                            (buffer[i + 2] == 1))
                        {
                            // A zero before 00 00 01 makes it a four-byte start code. That zero
                            // belongs to the next unit, so the previous unit ends one byte
                            // earlier.
                            if ((buffer[i - 1] == 0))
                            {
                                pos1 = i - 1;
                            }
                            else
                            {
                                pos1 = i;
                            }
                            curLength = pos1 - pos0;
                            curArray = new byte[curLength];
                            Array.Copy(buffer, pos0, curArray, 0, curLength);
                            // Each unit keeps its own start code, so inArray holds exact source
                            // bytes and can be written out unchanged.
                            rbspes.Add(new nal_unit(curArray));
                            pos0 = pos1;
                        }
                    }

                    // At the end of the stream the rest of the buffer is the last NAL unit.
                    if (!retValue && pos0 < bufferPosition)
                    {
                        curLength = bufferPosition - pos0;
                        curArray = new byte[curLength];
                        Array.Copy(buffer, pos0, curArray, 0, curLength);
                        rbspes.Add(new nal_unit(curArray));
                    }

                    // Continues after the start code and delimiter of the next access unit.
                    if (retValue)
                    {
                        // The read that just ended took the next unit's four-byte start code and
                        // delimiter byte from the stream. They are moved to the first five buffer
                        // bytes, and the next fill starts after them.
                        Array.Copy(buffer, bufferPosition - 5, buffer, 0, 5);
                        // The next FillBuffer appends after the carried five bytes and computes
                        // its offset from them.
                        bufferPosition = 5;
                    }
                    return retValue;
                }


                public GOPsMaker(BufferedStream bsr, bool correctInAnyCase)
                {
                    this.bsr = bsr;
                    this.correctInAnyCase = correctInAnyCase;
                }

                private bool HaveSeqParameterSet(FrameNals frameNals)
                {
                    foreach (nal_unit unit in frameNals.rbspes)
                    {
                        // Type 15 is counted as an SPS as well, so an access unit carrying only
                        // that type still opens a new GOP.
                        if ((unit.nal_unit_type == 7) || (unit.nal_unit_type == 15))
                        {
                            return true;
                        }
                    }
                    return false;
                }

                private byte GetFrameType(List<nal_unit> rbspes)
                {
                    // primary_pic_type
                    foreach (nal_unit unit in rbspes)
                    {
                        if (unit.nal_unit_type == 9)
                        {
                            // The delimiter's first payload byte holds primary_pic_type in its top
                            // three bits, so buffer[0] >> 5 reads it without a parser.
                            return (byte)(unit.bitReader.buffer[0] >> 5);
                        }
                    }
                    // slice_type
                    foreach (nal_unit unit in rbspes)
                    {
                        if (unit.nal_unit_type == 1 ||
                            unit.nal_unit_type == 5 ||
                            unit.nal_unit_type == 19 ||
                            unit.nal_unit_type == 20)
                        {
                            // Parsing without an SPS reads only the first three fields, which is
                            // enough to get slice_type.
                            slice_header sliceheader = new slice_header(unit, null);
                            byte primary_pic_type = sliceheader.ToAccessUnitDelimiterRbsp().primary_pic_type;
                            // Parsing consumed bits from the shared reader. Resetting lets
                            // PreParseRbspes parse the slice again from the start.
                            unit.bitReader.Reset();
                            return primary_pic_type;
                        }
                    }
                    // An access unit with neither a delimiter nor a slice counts as type 0, an
                    // anchor.
                    return 0;
                }

                /// <summary>
                /// Reads and processes the next GOP.
                /// </summary>
                public frame_info[] GetNextGOP(out bool not_finish, bool forSPI)
                {
                    // Initializes GOPFrames.
                    GOPFrames = new List<FrameNals>();

                    // Assigned before the try so that the catch filter below sees the value from
                    // the last access unit read.
                    not_finish = false;
                    List<frame_info> frame_InfoList = new List<frame_info>();

                    // The GOP-start frame read ahead by the previous call opens this GOP.
                    if (buffered_frame_nals != null)
                    {
                        GOPFrames.Add(buffered_frame_nals);
                    }

                    frame_info fi;
                    
                    FrameNals frameNals;

                    // Collects the frames of the GOP.
                    try
                    {
                        do
                        {
                            frameNals = new FrameNals();
                            // Returns false once the end of the stream is reached, which also
                            // makes this the last access unit.
                            not_finish = GetNextAccessUnit(bsr, out frameNals.rbspes, out frameNals.offset, out frameNals.size);
                            frameNals.frameType = GetFrameType(frameNals.rbspes);
                            frameNals.GOPstart = HaveSeqParameterSet(frameNals);
                            // Tests the last unit for type 10 (end of sequence) or 11 (end of
                            // stream). An empty unit list would fail here, so each access unit
                            // must contain at least one NAL unit.
                            frameNals.end_of_stream = (frameNals.rbspes[frameNals.rbspes.Count - 1].nal_unit_type == 10) ||
                                                        (frameNals.rbspes[frameNals.rbspes.Count - 1].nal_unit_type == 11);
                            // A GOP-start frame that ends the current GOP is not added. It is kept
                            // in buffered_frame_nals and opens the next call's GOP. On the first
                            // call the very first frame is both added and kept, and collection
                            // continues. The last frame of the stream is added even when it starts
                            // a GOP, since no next call follows.
                            if (buffered_frame_nals == null || !frameNals.GOPstart || !not_finish)
                            {
                                GOPFrames.Add(frameNals);
                            }
                            if (frameNals.GOPstart || !not_finish)
                            {
                                if (buffered_frame_nals == null)
                                {
                                    // First frame is GOP start and end reached (only one picture in file)
                                    if (frameNals.end_of_stream)
                                    {
                                        break;
                                    }
                                    // On the first call the GOP-start frame is both added and
                                    // kept, and collection goes on. The next GOP start then takes
                                    // the else branch and ends this GOP.
                                    buffered_frame_nals = frameNals;
                                }
                                else
                                {
                                    buffered_frame_nals = frameNals;
                                    break;
                                }
                            }
                        }
                        while (not_finish);

                        #region BAfterCount counting
                        // Sets BAfterCount for all frames in the GOP
                        // (the count of B frames after each anchor).
                        int cur_anchor_ix = 0;
                        int cur_BAfterCount = 0;
                        // For types I B B P B B, frame 0 gets 2, the B frames get −1, and frame 3
                        // gets 2 from the final assignment after the loop. Frame 0 is treated as
                        // an anchor whatever its type, since the loop starts at 1.
                        for (int i = 1; i < GOPFrames.Count; i++)
                        {
                            if (GOPFrames[i].frameType < 2)		// anchor frame detected
                            {
                                GOPFrames[cur_anchor_ix].BAfterCount = cur_BAfterCount;
                                cur_anchor_ix = i;          // idx of last anchor frame
                                cur_BAfterCount = 0;
                            }
                            else
                            {
                                GOPFrames[i].BAfterCount = -1;
                                cur_BAfterCount++;
                            }
                        }
                        GOPFrames[cur_anchor_ix].BAfterCount = cur_BAfterCount;
                        #endregion BAfterCount counting

                        for (int i = 0; i < GOPFrames.Count; i++)
                        {
                            FrameNals fn = GOPFrames[i];
                            if (frame_InfoList.Count > 0 &&
                                frame_InfoList[0].seq_parameter_set != null &&
                                frame_InfoList[0].seq_parameter_set.vui_parameter != null)
                            {
                                // After the first frame is parsed, the VUI of its SPS is used for
                                // the rest of this GOP. The first frame itself uses the previous
                                // GOP's VUI, or its own SPS on the first call.
                                vui_parameters = frame_InfoList[0].seq_parameter_set.vui_parameter;
                            }
                            // The offset before parsing becomes this frame's decode position.
                            // ParseRbspes may reset the field at a GOP start, and the saved value
                            // is taken before that happens.
                            int save_dts_offset = dts_offset;
                            // ParseRbspes writes dts_offset into generated picture timing SEI and
                            // resets it to 0 at a GOP start once those SEIs are written.
                            fi = ParseRbspes(fn.rbspes, vui_parameters, ref dts_offset, fn.BAfterCount, fn.GOPstart, correctInAnyCase, forSPI, GOPFrames.Count);
                            fi.size = fn.size;
                            fi.offset = fn.offset;
                            // Advances by the frame's field count, 2 for a frame. After a reset at
                            // a GOP start, the first frame leaves the offset at 2, so the next
                            // frame decodes two units later.
                            dts_offset += fi.DeltaTfiDivisor;
                            bool time_set = false;
                            if (fi.sei != null)
                            {
                                foreach (sei_rbsp sei_timings in fi.sei)
                                {
                                    if (sei_timings.time_set)
                                    {
                                        // cpb_removal_delay counts from the current GOP start.
                                        // With start_gop 0 and a delay of 24, the frame decodes at
                                        // 24, and a dpb_output_delay of 6 puts its presentation at
                                        // 30. For the GOP's first frame this is relative to the
                                        // previous GOP start.
                                        start_d = start_gop + (long)sei_timings.cpb_removal_delay;
                                        offset_p = start_d + (long)sei_timings.dpb_output_delay;
                                        time_set = true;
                                    }
                                }
                            }
                            if (time_set)
                            {
                                fi.d_index = start_d;
                                fi.p_index = offset_p;
                                if (i == 0)
                                {
                                    // The first frame's decode index becomes the new GOP start,
                                    // which the following frames' delays are measured from.
                                    start_gop = start_d;
                                }
                            }
                            else
                            {
                                // Without SEI timing, a frame decodes at the GOP start plus the
                                // saved offset. Presentation follows the B-frame count: an anchor
                                // followed by two B frames at 104 presents at 104 + 6 = 110, and a
                                // B frame (−1) presents at its decode index.
                                fi.d_index = start_gop + save_dts_offset;
                                fi.p_index = fi.d_index + (fn.BAfterCount + 1) * 2;
                                if (i == 0)
                                {
                                    // A GOP's first frame decodes at the previous GOP start plus
                                    // that GOP's accumulated offset, so the GOPs join without a
                                    // gap.
                                    start_gop = fi.d_index;
                                }
                            }
                            frame_InfoList.Add(fi);
                        }

                        return frame_InfoList.ToArray();
                    }
                    catch (LastGOPDefective)
                    {
                    }
                    catch (UeofException) when (!not_finish)
                    {
                    }
                    // A defective or truncated last GOP is dropped entirely. Returning null with
                    // not_finish false makes Load stop without writing those frames. The error of
                    // an earlier GOP goes on to the caller.
                    not_finish = false;
                    return null;
                }

                private byte[] Add003(byte[] buffer)
                {
                    // Starts with two zero bytes whatever the buffer holds there. Callers always
                    // pass buffers that begin with the zero bytes of a start code.
                    MemoryStream ms = new MemoryStream(buffer.Length);
                    ms.WriteByte(0);
                    ms.WriteByte(0);
                    // Starting at index 2 leaves the start code untouched: for 00 00 00 01 the
                    // zero at index 2 is followed by 01, which does not match the two-zero
                    // pattern.
                    int i = 2;
                    while (i < buffer.Length - 2)
                    {
                        // Two zeros followed by a byte of 0 to 3 would read as a start code, so 03
                        // is inserted: 00 00 02 becomes 00 00 03 02. Skipping two bytes makes the
                        // byte after the zeros the next one tested.
                        if (buffer[i] == 0 && buffer[i + 1] == 0 && (buffer[i + 2] & 0xfc) == 0)
                        {
                            ms.WriteByte(0);
                            ms.WriteByte(0);
                            ms.WriteByte(3);
                            i += 2;
                        }
                        else
                        {
                            ms.WriteByte(buffer[i]);
                            i++;
                        }
                    }
                    // The last two bytes are copied unchecked. A generated unit ends in 0x80, so a
                    // trailing 00 00 pattern cannot occur before it.
                    ms.WriteByte(buffer[buffer.Length - 2]);
                    ms.WriteByte(buffer[buffer.Length - 1]);
                    return ms.ToArray();
                }

                private frame_info PreParseRbspes(List<nal_unit> inList, seq_parameter_set_rbsp.vui_parameters vui_parameters, ref int dts_offset, bool GOPstart)
                {
                    // Parses all nal_units and fills the frame_info fields.
                    frame_info frameInfo = new frame_info();
                    foreach (nal_unit unit in inList)
                    {
                        switch (unit.nal_unit_type)
                        {
                            case 6: // SEI.
                                if (frameInfo.sei == null)
                                {
                                    frameInfo.sei = new List<sei_rbsp>();
                                }
                                // Before any VUI is known, the SEI is read with the VUI of an SPS
                                // that appeared earlier in the same access unit. Without one, this
                                // dereference fails.
                                frameInfo.sei.Add(new sei_rbsp(unit, vui_parameters == null ? frameInfo.seq_parameter_set.vui_parameter : vui_parameters));
                                // Resets only the copy the caller passed. ParseRbspes hands in its
                                // own copy, so GOPsMaker's counter is not changed here.
                                if (GOPstart && dts_offset != 0)
                                {
                                    dts_offset = 0;
                                }
                                break;

                            case 7: // SPS.
                            case 15:
                                if (frameInfo.seq_parameter_set == null)
                                {
                                    // Only the first SPS of the access unit is kept, so in an MVC
                                    // unit with both type 7 and type 15 the earlier one wins.
                                    frameInfo.seq_parameter_set = new seq_parameter_set_rbsp(unit);
                                }
                                break;

                            case 8: // PPS.
                                if (frameInfo.pic_parameter_set == null)
                                {
                                    frameInfo.pic_parameter_set = new pic_parameter_set_rbsp(unit);
                                }
                                break;

                            case 9: // AU_DELIMITER.
                                if (frameInfo.access_unit_delimiter == null)
                                {
                                    frameInfo.access_unit_delimiter = new access_unit_delimiter_rbsp(unit);
                                }
                                break;

                            case 1: // coded-slice-nonIDR.
                            case 5: // IDR.
                            case 19: // coded-slice-auxiliary.
                            case 20: // Slice_layer_without_partitioning_extension.
                                if (GOPstart && dts_offset != 0)
                                {
                                    dts_offset = 0;
                                }
                                // Not every access unit has an access_unit_delimiter.
                                if (frameInfo.access_unit_delimiter == null || frameInfo.sliceheader == null)
                                {
                                    // A slice seen before the SPS is parsed with a null SPS and
                                    // yields only the first three fields. A later slice cannot
                                    // replace it, because the header is set once.
                                    slice_header sliceheader = new slice_header(unit, frameInfo.seq_parameter_set);
                                    // Get sliceheader because seq_parameter_set might be null when first parsed NAL
                                    if (frameInfo.sliceheader == null)
                                    {
                                        frameInfo.sliceheader = sliceheader;
                                    }
                                    if (frameInfo.access_unit_delimiter == null)
                                    {
                                        frameInfo.access_unit_delimiter = sliceheader.ToAccessUnitDelimiterRbsp();
                                    }
                                }
                                break;

                            case 2: // Data partition A.
                            case 3: // Data partition B.
                            case 4: // Data partition C.
                                break;
                        }
                        // Every unit's reader is rewound, so ParseRbspes parses each unit again
                        // from the first payload bit.
                        unit.bitReader.Reset();
                    }
                    return frameInfo;
                }


                private byte GetFrameRate(seq_parameter_set_rbsp.vui_parameters vui_parameters)
                {
                    // Without VUI, the code for 23.976 Hz is used.
                    if (vui_parameters == null)
                    {
                        // Defaults to 23.976 Hz.
                        return 1;
                    }
                    int time_scale = (int)(vui_parameters.time_scale);
                    int num_units_in_tick = (int)(vui_parameters.num_units_in_tick);
                    // Frame rate is time_scale / (2 × num_units_in_tick): 48000 / 2002 ≈ 23.976
                    // gives 1, 50000 / 2000 = 25 gives 3, and 60000 / 2002 ≈ 29.97 gives 4. The
                    // left side is a float, so a num_units_in_tick of 0 gives infinity and falls
                    // through to the final return.
                    float frame_rate = (float)time_scale / (num_units_in_tick * 2);
                    if ((frame_rate > 23.975023976023977) && (frame_rate < 23.97702397602398))
                    {
                        return 1;
                    }
                    else if ((frame_rate > 23.999) && (frame_rate < 24.001))
                    {
                        return 2;
                    }
                    else if ((frame_rate > 24.999) && (frame_rate < 25.001))
                    {
                        return 3;
                    }
                    else if ((frame_rate > 29.96902997002997) && (frame_rate < 29.97102997002997))
                    {
                        return 4;
                    }
                    else if ((frame_rate > 49.999) && (frame_rate < 50.001))
                    {
                        return 6;
                    }
                    else if ((frame_rate > 59.93905994005994) && (frame_rate < 59.94105994005994))
                    {
                        return 7;
                    }
                    // Rates that match no window get the same code as 23.976 Hz.
                    return 1;
                }

                private byte[] GetClearOffsetMetadata(byte frame_rate, uint PTS, int number_of_displayed_frames_in_GOP)
                {
                    // Writes 80 bits in all, 10 bytes: the frame rate code in four bits, then PTS
                    // in three groups of 3, 15 and 15 bits each followed by a marker bit of 1,
                    // then the frame count in eight bits, with fixed bits in between.
                    BitWriter bw = new BitWriter();
                    bw.SetBits(1, 1);
                    bw.SetBits(0, 3);
                    bw.SetBits(frame_rate, 4);
                    bw.SetBits(0, 5);
                    // PTS is a 32-bit uint, so only its top two bits reach the three-bit group.
                    // ParseRbspes passes 0, making all three groups zero.
                    bw.SetBits((long)PTS >> 30, 3);
                    bw.SetBits(1, 1);
                    bw.SetBits(((long)PTS >> 15) & 0x7fff, 15);
                    bw.SetBits(1, 1);
                    bw.SetBits((long)PTS & 0x7fff, 15);
                    bw.SetBits(1, 1);
                    bw.SetBits(0, 1);
                    bw.SetBits(0, 6);
                    bw.SetBits(number_of_displayed_frames_in_GOP, 8);
                    bw.SetBits(1, 1);
                    bw.SetBits(0, 15);
                    return bw.GetBuffer();
                }

                private byte[] GetClearSeiWithOffsetMetadata(byte frame_rate, uint PTS, int number_of_displayed_frames_in_GOP)
                {
                    byte[] clearOffsetMetadata = GetClearOffsetMetadata(frame_rate, PTS, number_of_displayed_frames_in_GOP);
                    // Assuming a 10-byte metadata block, 31 fixed bytes make 41 in all. That
                    // covers the start code, NAL header, outer type and size 34, two nesting
                    // header bytes, inner type and size 30, a fixed 16-byte UUID, four
                    // type-indicator bytes, the metadata and the final byte.
                    byte[] firstGopSeiData = new byte[31 + clearOffsetMetadata.Length];
                    firstGopSeiData[ 2] = 0x01;             // start code
                    firstGopSeiData[ 3] = 0x06;             // SEI NAL unit
                    firstGopSeiData[ 4] = 0x25;             // payloadType: MVC scalable nesting
                    // The outer size covers the two nesting header bytes, the inner type and size
                    // bytes, and the inner payload: 2 + 2 + 20 + metadata length.
                    firstGopSeiData[ 5] = (byte)(24 + clearOffsetMetadata.Length);   // payloadSize
                    firstGopSeiData[ 6] = 0xC0;             // operation point flags
                    firstGopSeiData[ 7] = 0x10;
                    firstGopSeiData[ 8] = 0x05;             // payloadType: user_data_unregistered
                    // The inner size covers the 16 UUID bytes, the 4 indicator bytes and the
                    // metadata. A one-byte size needs the metadata to stay under 236 bytes.
                    firstGopSeiData[ 9] = (byte)(20 + clearOffsetMetadata.Length);   // payloadSize
                    firstGopSeiData[10] = 0x17;             // uuid_iso_iec_11578
                    firstGopSeiData[11] = 0xEE;
                    firstGopSeiData[12] = 0x8C;
                    firstGopSeiData[13] = 0x60;
                    firstGopSeiData[14] = 0xF8;
                    firstGopSeiData[15] = 0x4D;
                    firstGopSeiData[16] = 0x11;
                    firstGopSeiData[17] = 0xD9;
                    firstGopSeiData[18] = 0x8C;
                    firstGopSeiData[19] = 0xD6;
                    firstGopSeiData[20] = 0x08;
                    firstGopSeiData[21] = 0x00;
                    firstGopSeiData[22] = 0x20;
                    firstGopSeiData[23] = 0x0C;
                    firstGopSeiData[24] = 0x9A;
                    firstGopSeiData[25] = 0x66;
                    firstGopSeiData[26] = 0x4F;             // type indicator "OFMD"
                    firstGopSeiData[27] = 0x46;
                    firstGopSeiData[28] = 0x4D;
                    firstGopSeiData[29] = 0x44;
                    Array.Copy(clearOffsetMetadata, 0, firstGopSeiData, 30, clearOffsetMetadata.Length);
                    // The last byte is the RBSP stop bit followed by zero padding. Add003 is
                    // applied by the caller.
                    firstGopSeiData[firstGopSeiData.Length - 1] = 0x80;
                    return firstGopSeiData;
                }

                #region ParseRbspes.

                private frame_info ParseRbspes(List<nal_unit> inList, seq_parameter_set_rbsp.vui_parameters vui_parameters, ref int dts_offset, int BAfterCount, bool GOPstart, bool correctInAnyCase, bool forSPI, int GOPFramesCount)
                {
                    // PreParseRbspes gets a copy, so its GOP-start reset does not change the
                    // counter that this method writes into picture timing SEI.
                    int save_dts_offset = dts_offset;
                    // Only the delimiter, possibly derived from the first slice, and the slice
                    // header come from this pre-pass. The SPS, PPS and SEI are parsed again below
                    // as they are met.
                    frame_info frameInfo = PreParseRbspes(inList, vui_parameters, ref save_dts_offset, GOPstart);

                    frame_info correctedFrameInfo = new frame_info();
                    correctedFrameInfo.access_unit_delimiter = frameInfo.access_unit_delimiter;
                    correctedFrameInfo.sliceheader = frameInfo.sliceheader;
                    #region Invariant part (filling-out arrays).
                    // ms collects the original bytes of every unit and mse the corrected ones, so
                    // one pass can serve either choice at the end.
                    MemoryStream ms = new MemoryStream();
                    MemoryStream mse = new MemoryStream();
                    if (vui_parameters != null)
                    {
                        // forSPI equal to the presence flag means correction: without forSPI a
                        // stream lacking NAL HRD is corrected, and with forSPI a stream having NAL
                        // HRD is. An SPS in this access unit recomputes the value below.
                        correctedFrameInfo.needCorrect = (forSPI == vui_parameters.nal_hrd_parameters_present_flag);
                    }

                    // correctStarted records that an SEI preceded the slices, so SEI generation in
                    // the slice branch is skipped. isFirstNal limits that generation to the first
                    // slice.
                    bool correctStarted = false;
                    bool isFirstNal = true;
                    foreach (nal_unit rbsp in inList)
                    {   
                        switch (rbsp.nal_unit_type)
                        {
                            case 6: // SEI.
                                {
                                    correctStarted = true;
                                    bool createSeiList = false;
                                    if (correctedFrameInfo.sei == null)
                                    {
                                        correctedFrameInfo.sei = new List<sei_rbsp>();
                                        createSeiList = true;
                                    }
                                    // Only the first frame of the first GOP gets here with a null
                                    // VUI. It then needs an SPS with VUI earlier in the same
                                    // access unit.
                                    if (vui_parameters == null)
                                    {
                                        vui_parameters = correctedFrameInfo.seq_parameter_set.vui_parameter;
                                    }
                                    // The parse moves the reader, and the position is restored
                                    // afterwards, so the nesting parse further down starts again
                                    // from the first payload byte.
                                    int pos = rbsp.bitReader.bufferPos;
                                    byte posAdd = rbsp.bitReader.bufferPosAdditional;
                                    sei_rbsp sei = new sei_rbsp(rbsp, vui_parameters);
                                    rbsp.bitReader.bufferPos = pos;
                                    rbsp.bitReader.bufferPosAdditional = posAdd;
                                    correctedFrameInfo.sei.Add(sei);
                                    
                                    // The original SEI always goes to ms, whether or not it
                                    // reaches mse.
                                    ms.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                    if (correctedFrameInfo.needCorrect || correctInAnyCase)
                                    {
                                        // MVC scalable nesting SEIs are handled below.
                                        if (rbsp.bitReader.buffer[0] != 0x25)
                                        {
                                            MemoryStream outNal = new MemoryStream();
                                            // Rewrites the buffering period and picture timing SEIs.
                                            if (createSeiList)
                                            {
                                                // The frame's original picture timing comes from the
                                                // first SEI whose first payload is type 1, or from a
                                                // nesting SEI (type 37) that nests picture timing.
                                                // Its pic_struct, field delays and clock timestamps
                                                // are carried into the rebuilt SEI.
                                                sei_rbsp.sei_message.pic_timing pic_timings = null;
                                                if (vui_parameters == null ?
                                                    correctedFrameInfo.seq_parameter_set.vui_parameter.pic_struct_present_flag :
                                                    vui_parameters.pic_struct_present_flag)
                                                {
                                                    foreach (nal_unit unit in inList)
                                                    {
                                                        if (unit.nal_unit_type == 6)
                                                        {
                                                            // The first payloadType byte, read from the
                                                            // unescaped buffer, picks the SEI kind without a
                                                            // full parse.
                                                            if (unit.bitReader.buffer[0] == 0x01)
                                                            {
                                                                int posS = unit.bitReader.bufferPos;
                                                                byte posAddS = unit.bitReader.bufferPosAdditional;
                                                                sei_rbsp sei2 = new sei_rbsp(unit, vui_parameters);
                                                                unit.bitReader.bufferPos = posS;
                                                                unit.bitReader.bufferPosAdditional = posAddS;
                                                                if (sei2 != null && sei2.sei_message_list != null && sei2.sei_message_list.Count > 0 && sei2.sei_message_list[0] != null)
                                                                {
                                                                    pic_timings = sei2.sei_message_list[0].pic_timing_value;
                                                                    break;
                                                                }
                                                            }
                                                            if (unit.bitReader.buffer[0] == 0x25)
                                                            {
                                                                int posS = unit.bitReader.bufferPos;
                                                                byte posAddS = unit.bitReader.bufferPosAdditional;
                                                                sei_rbsp sei2 = new sei_rbsp(unit, vui_parameters);
                                                                unit.bitReader.bufferPos = posS;
                                                                unit.bitReader.bufferPosAdditional = posAddS;
                                                                if (sei2 != null && sei2.sei_message_list != null && sei2.sei_message_list.Count > 0 &&
                                                                    sei2.sei_message_list[0] != null && sei2.sei_message_list[0].mvc_scalable_nesting_value != null && sei2.sei_message_list[0].mvc_scalable_nesting_value.message != null &&
                                                                    sei2.sei_message_list[0].mvc_scalable_nesting_value.message.pic_timing_value != null)
                                                                {
                                                                    pic_timings = sei2.sei_message_list[0].mvc_scalable_nesting_value.message.pic_timing_value;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }


                                                // A buffering period SEI is written only when this
                                                // access unit carries an SPS, that is, at a GOP
                                                // start.
                                                if (correctedFrameInfo.seq_parameter_set != null)
                                                {
                                                    BitWriter bw = new BitWriter();
                                                    // Reuses the source unit's start-code length, 2 or 3
                                                    // zero bytes before the 01.
                                                    bw.FillByByte(0, rbsp.before0count);
                                                    // Start code.
                                                    bw.SetBits(1, 8);

                                                    // SEI NAL unit.
                                                    bw.SetBits(6, 8);

                                                    // Buffering period SEI - 0
                                                    bw.SetBits(0, 8);
                                                    // One byte is reserved for payloadSize, and
                                                    // WriteSize fills it once the payload is complete,
                                                    // so a generated payload must stay below 255 bytes.
                                                    bw.ReserveSize("size", 1);
                                                    // A single 1 bit is seq_parameter_set_id 0 in ue(v)
                                                    // coding.
                                                    bw.SetBits(1, 1);
                                                    if(vui_parameters.nal_hrd_parameters != null)
                                                    {
                                                        for (int SchedSelIdx = 0; SchedSelIdx <= (int)vui_parameters.nal_hrd_parameters.cpb_cnt_minus1; SchedSelIdx++)
                                                        {
                                                            // Each schedule gets the computed
                                                            // initial_cpb_removal_delay and an offset of 0, each
                                                            // initial_cpb_removal_delay_length_minus1 + 1 bits
                                                            // wide, which is 32 bits with the hrd_parameters
                                                            // defaults. The delay comes from an SPS handled
                                                            // earlier in this or an earlier call.
                                                            bw.SetBits((long)initial_cpb_removal_delay, vui_parameters.nal_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                            bw.SetBits(0, vui_parameters.nal_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                        }
                                                    }
                                                    if (vui_parameters.vcl_hrd_parameters_present_flag)
                                                    {
                                                        for (int SchedSelIdx = 0; SchedSelIdx <= (int)vui_parameters.vcl_hrd_parameters.cpb_cnt_minus1; SchedSelIdx++)
                                                        {
                                                            bw.SetBits((long)initial_cpb_removal_delay, vui_parameters.vcl_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                            bw.SetBits(0, vui_parameters.vcl_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                        }
                                                    }

                                                    // Ends the payload with its stop bit and alignment
                                                    // before the size is filled in. The 0x80 after it is
                                                    // the NAL unit's own stop byte.
                                                    bw.RbspTrailingBits();
                                                    bw.WriteSize("size");
                                                    bw.SetBits(0x80, 8);
                                                    // The generated bytes are escaped as a whole. Add003
                                                    // leaves the leading start code intact.
                                                    byte[] sbuf = Add003(bw.GetBuffer());
                                                    mse.Write(sbuf, 0, sbuf.Length);
                                                }

                                                {
                                                    BitWriter bw = new BitWriter();
                                                    bw.FillByByte(0, rbsp.before0count);
                                                    // Start code.
                                                    bw.SetBits(1, 8);

                                                    // SEI NAL unit.
                                                    bw.SetBits(6, 8);

                                                    // Picture timing SEI — 1
                                                    bw.SetBits(1, 8);
                                                    bw.ReserveSize("size", 1);
                                                    // cpb_removal_delay is the current dts_offset in
                                                    // field units, written before the GOP-start reset
                                                    // below. A GOP's first frame therefore carries its
                                                    // distance from the previous GOP start, 24 after
                                                    // twelve frames, and later frames count from it.
                                                    bw.SetBits(dts_offset, vui_parameters.nal_hrd_parameters.cpb_removal_delay_length_minus1 + 1);
                                                    // Field pictures keep their original
                                                    // dpb_output_delay. Frames get (BAfterCount + 1) ×
                                                    // 2: 0 for a B frame, and 6 for an anchor followed
                                                    // by two B frames.
                                                    if (pic_timings != null && (pic_timings.pic_struct == 1 || pic_timings.pic_struct == 2))
                                                    {
                                                        bw.SetBits((long)pic_timings.dpb_output_delay, vui_parameters.nal_hrd_parameters.dpb_output_delay_length_minus1 + 1);
                                                    }
                                                    else
                                                    {
                                                        bw.SetBits(((BAfterCount + 1) * 2), vui_parameters.nal_hrd_parameters.dpb_output_delay_length_minus1 + 1);
                                                    }
                                                    if (vui_parameters == null ?
                                                        correctedFrameInfo.seq_parameter_set.vui_parameter.pic_struct_present_flag :
                                                        vui_parameters.pic_struct_present_flag)
                                                    {
                                                        if (pic_timings != null)
                                                        {
                                                            bw.SetBits(pic_timings.pic_struct, 4);
                                                            if (pic_timings.pic_timings != null)
                                                            {
                                                                foreach (sei_rbsp.sei_message.pic_timing.pic_timing_loop timing_loop in pic_timings.pic_timings)
                                                                {
                                                                    // The original clock timestamp bits and time offset
                                                                    // are written back exactly as read, so timecodes
                                                                    // survive the rewrite.
                                                                    bw.SetBits((long)timing_loop.data_original, timing_loop.data_original_length);
                                                                    bw.SetBits(timing_loop.time_offset_original, timing_loop.time_offset_length);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Without an original picture timing, 5 zero bits
                                                            // write pic_struct 0, a frame, and
                                                            // clock_timestamp_flag 0.
                                                            bw.SetBits(0, 5);
                                                        }
                                                    }

                                                    bw.RbspTrailingBits();
                                                    bw.WriteSize("size");
                                                    bw.SetBits(0x80, 8);
                                                    byte[] sbuf = Add003(bw.GetBuffer());
                                                    mse.Write(sbuf, 0, sbuf.Length);
                                                }
                                            }
                                            // The original SEI is written again unless its first
                                            // payloadType is 0 or 1, so the buffering period and
                                            // picture timing generated above take the place of
                                            // those SEIs.
                                            if (rbsp.bitReader.buffer[0] != 0x00 && rbsp.bitReader.buffer[0] != 0x01)
                                            {
                                                for (int i = 0; i < rbsp.before0count; i++)
                                                {
                                                    outNal.WriteByte(0);
                                                }
                                                outNal.WriteByte(1);
                                                // Rebuilds the header byte from nal_ref_idc and
                                                // type. The payload comes from the unescaped reader
                                                // buffer, so Add003 escapes it again.
                                                outNal.WriteByte((byte)(rbsp.nal_ref_idc << 5 | rbsp.nal_unit_type));
                                                outNal.Write(rbsp.bitReader.buffer, 0, rbsp.bitReader.buffer.Length);
                                                byte[] sbuf = Add003(outNal.ToArray());
                                                mse.Write(sbuf, 0, sbuf.Length);
                                            }
                                            // Resetting after the SEI is written makes later
                                            // frames of the GOP count from this frame.
                                            if (GOPstart && dts_offset != 0)
                                            {
                                                dts_offset = 0;
                                            }
                                            // Leaves the switch, skipping the nesting handling and
                                            // the unchanged copy below.
                                            break;
                                        }
                                    }
                                }
                                // Reached when the frame is not being corrected, and for nesting
                                // SEIs when it is.
                                if (rbsp.bitReader.buffer[0] == 0x25)
                                {
                                    // Parses a single message from the restored reader position.
                                    sei_rbsp.sei_message mvc_scalable_nesting_sei = new sei_rbsp.sei_message(rbsp, vui_parameters);
                                    if (mvc_scalable_nesting_sei.mvc_scalable_nesting_value != null)
                                    {
                                        // Reads as (first_mvc_time and timing) or no timing. The
                                        // first nesting SEI with picture timing is kept as is, and
                                        // so is every nesting SEI without timing. Either case
                                        // clears first_mvc_time, so later nesting SEIs with timing
                                        // are replaced.
                                        if (first_mvc_time &&
                                            mvc_scalable_nesting_sei.mvc_scalable_nesting_value.message.pic_timing_value != null ||
                                            mvc_scalable_nesting_sei.mvc_scalable_nesting_value.message.pic_timing_value == null)
                                        {
                                            mse.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                            first_mvc_time = false;
                                        }
                                        else
                                        {
                                            // The replacement keeps the nesting header with a
                                            // zero-filled type 5 inner message. Seven framing
                                            // bytes are added: two zeros, 01, the header 06, type
                                            // 37, a one-byte size, and the 0x80 stop byte.
                                            byte[] new_scalable_sei = mvc_scalable_nesting_sei.mvc_scalable_nesting_value.GetBufferWithOutInnerMessage();
                                            byte[] mvc_buffer_without003 = new byte[new_scalable_sei.Length + 6 + 1];
                                            mvc_buffer_without003[2] = 1;
                                            mvc_buffer_without003[3] = 6;
                                            mvc_buffer_without003[4] = 37;
                                            mvc_buffer_without003[5] = (byte)new_scalable_sei.Length;
                                            Array.Copy(new_scalable_sei, 0, mvc_buffer_without003, 6, new_scalable_sei.Length);
                                            mvc_buffer_without003[mvc_buffer_without003.Length - 1] = 0x80;
                                            byte[] mvc_buffer_with003 = Add003(mvc_buffer_without003);
                                            mse.Write(mvc_buffer_with003, 0, mvc_buffer_with003.Length);
                                        }
                                    }
                                    // Rewinds the reader after the parse above.
                                    rbsp.bitReader.Reset();
                                }
                                else
                                {
                                    mse.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                }
                                break;

                            case 7: // SPS.
                            case 15:
                                if (correctedFrameInfo.seq_parameter_set == null)
                                {
                                    correctedFrameInfo.seq_parameter_set = new seq_parameter_set_rbsp(rbsp);
                                    // Recomputed from this SPS: without forSPI, an SPS lacking NAL
                                    // HRD triggers correction; with forSPI, one carrying NAL HRD
                                    // does. The SPS must carry VUI, since vui_parameter is read
                                    // without a check.
                                    correctedFrameInfo.needCorrect = (forSPI == correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters_present_flag);
                                }

                                ms.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                if (!correctedFrameInfo.needCorrect)
                                {
                                    // The SPS is kept byte for byte. Only the in-memory copy may
                                    // get generated HRD values below.
                                    mse.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                    if (forSPI)
                                    {
                                        // Computes HRD parameters for the existing SPS.
                                        correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters = new seq_parameter_set_rbsp.hrd_parameters();
                                        correctedFrameInfo.seq_parameter_set.GetHRDParameters(
                                            out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.bit_rate_scale,
                                            out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.cpb_size_scale,
                                            out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.bit_rate_value_minus1[0],
                                            out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.cpb_size_value_minus1[0],
                                            out initial_cpb_removal_delay);
                                    }
                                    // Recomputes the delay from the encoded HRD: value plus one,
                                    // shifted by 4 or 6 plus the scale. With values 78,124 and
                                    // 234,374 and scales 4 and 1, this gives 90000 × 20,000,000 /
                                    // 30,000,000 = 60,000 ticks. Without forSPI it uses the
                                    // stream's own NAL HRD.
                                    initial_cpb_removal_delay = 90000 *
                                        ((correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.cpb_size_value_minus1[0] + 1) << (4 + correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.cpb_size_scale)) /
                                        ((correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.bit_rate_value_minus1[0] + 1) << (6 + correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.bit_rate_scale));
                                }
                                else
                                {
                                    // Rewrites existing SPS NAL with HRD.
                                    correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters_present_flag = !forSPI;
                                    // The presence flag above is set to !forSPI, so with forSPI
                                    // the written SPS drops its NAL HRD, and without forSPI it
                                    // gains the generated one.
                                    correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters = new seq_parameter_set_rbsp.hrd_parameters();
                                    correctedFrameInfo.seq_parameter_set.GetHRDParameters(
                                        out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.bit_rate_scale,
                                        out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.cpb_size_scale,
                                        out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.bit_rate_value_minus1[0],
                                        out correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters.cpb_size_value_minus1[0],
                                        out initial_cpb_removal_delay);
                                    BitWriter bw = new BitWriter();
                                    // With a four-byte start code this is 31 zero bits. The 1 of
                                    // the next two bits completes 00 00 00 01, and the 0 is the
                                    // forbidden zero bit.
                                    bw.SetBits(0, rbsp.before0count * 8 + 7);
                                    bw.SetBits(2, 2); // end of start code and forbidden_zero_bit.
                                    bw.SetBits(rbsp.nal_ref_idc, 2);
                                    bw.SetBits(rbsp.nal_unit_type, 5);
                                    // The SPS is serialized from the parsed fields with the new
                                    // HRD, then escaped below.
                                    correctedFrameInfo.seq_parameter_set.GetBuffer(bw);
                                    byte[] sbuf = Add003(bw.GetBuffer());
                                    mse.Write(sbuf, 0, sbuf.Length);

                                    // The flag is cleared after serialization while the generated
                                    // nal_hrd_parameters object stays attached. The SEI writers in
                                    // this method read that object directly.
                                    correctedFrameInfo.seq_parameter_set.vui_parameter.nal_hrd_parameters_present_flag = false;
                                }
                                break;

                            case 8: // PPS.
                                if (correctedFrameInfo.pic_parameter_set == null)
                                {
                                    correctedFrameInfo.pic_parameter_set = new pic_parameter_set_rbsp(rbsp);
                                }
                                // PPS units are never changed, so the same bytes go to both
                                // streams.
                                ms.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                mse.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                break;

                            case 9: // AU_DELIMITER.
                                if (correctedFrameInfo.access_unit_delimiter == null)
                                {
                                    correctedFrameInfo.access_unit_delimiter = new access_unit_delimiter_rbsp(rbsp);
                                }
                                ms.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                mse.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                break;

                            case 1: // coded-slice-nonIDR.
                            case 5: // IDR.
                            case 19: // coded-slice-auxiliary.
                            case 20: // Slice_layer_without_partitioning_extension.
                                if (!correctStarted)
                                {
                                    if (isFirstNal)
                                    {
                                        isFirstNal = false;
                                        // The frame has no SEI: the timing SEIs are created.
                                        bool MVC = false;
                                        // The access unit counts as MVC when its first unit is
                                        // type 24, the same type FillBuffer accepts as a boundary.
                                        if (inList != null && inList.Count > 0 && inList[0].nal_unit_type == 24)
                                        {
                                            MVC = true;
                                        }

                                        // Initializes.
                                        bool createSeiList = false;
                                        if (correctedFrameInfo.sei == null)
                                        {
                                            correctedFrameInfo.sei = new List<sei_rbsp>();
                                            createSeiList = true;
                                        }
                                        // Only reached with a null VUI for the first frame of the
                                        // first GOP. It then needs an SPS with VUI earlier in the
                                        // access unit.
                                        if (vui_parameters == null)
                                        {
                                            vui_parameters = correctedFrameInfo.seq_parameter_set.vui_parameter;
                                        }
                                        // Reconstructs SEI.
                                        if (correctedFrameInfo.needCorrect || correctInAnyCase)
                                        {
                                            if (createSeiList)
                                            {
                                                if (correctedFrameInfo.seq_parameter_set != null)
                                                {
                                                    BitWriter bw = new BitWriter();
                                                    // Generated SEIs here always use a three-byte start
                                                    // code.
                                                    bw.FillByByte(0, 2);
                                                    // Start code.
                                                    bw.SetBits(1, 8);

                                                    // SEI NAL unit.
                                                    bw.SetBits(6, 8);

                                                    // For MVC, the buffering period is wrapped in a
                                                    // nesting SEI of type 37. Its size byte is reserved
                                                    // now and filled after the inner message; the two
                                                    // fixed bytes after it are the nesting header.
                                                    if (MVC)
                                                    {
                                                        bw.SetBits(37, 8);
                                                        bw.ReserveSize("mvc_size", 1);
                                                        bw.SetBits(32, 8);
                                                        bw.SetBits(8, 8);
                                                    }
                                                    // Buffering period SEI - 0
                                                    bw.SetBits(0, 8);
                                                    bw.ReserveSize("size", 1);
                                                    bw.SetBits(1, 1);
                                                    // Both loops test for a parameter object, not the
                                                    // presence flag. That way a generated NAL HRD,
                                                    // attached with its flag cleared, still gets its
                                                    // schedule written.
                                                    if (vui_parameters.nal_hrd_parameters != null)
                                                    {
                                                        for (int SchedSelIdx = 0; SchedSelIdx <= (int)vui_parameters.nal_hrd_parameters.cpb_cnt_minus1; SchedSelIdx++)
                                                        {
                                                            bw.SetBits((long)initial_cpb_removal_delay, vui_parameters.nal_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                            bw.SetBits(0, vui_parameters.nal_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                        }
                                                    }
                                                    if (vui_parameters.vcl_hrd_parameters != null)
                                                    {
                                                        for (int SchedSelIdx = 0; SchedSelIdx <= (int)vui_parameters.vcl_hrd_parameters.cpb_cnt_minus1; SchedSelIdx++)
                                                        {
                                                            bw.SetBits((long)initial_cpb_removal_delay, vui_parameters.vcl_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                            bw.SetBits(0, vui_parameters.vcl_hrd_parameters.initial_cpb_removal_delay_length_minus1 + 1);
                                                        }
                                                    }

                                                    bw.RbspTrailingBits();
                                                    bw.WriteSize("size");
                                                    // The inner size is filled first and the outer size
                                                    // second, so the outer size also counts the inner
                                                    // size byte.
                                                    if (MVC)
                                                    {
                                                        bw.WriteSize("mvc_size");
                                                    }
                                                    bw.SetBits(0x80, 8);
                                                    byte[] sbuf = Add003(bw.GetBuffer());
                                                    mse.Write(sbuf, 0, sbuf.Length);
                                                }
                                                {
                                                    BitWriter bw = new BitWriter();
                                                    bw.FillByByte(0, 2);
                                                    // Start code.
                                                    bw.SetBits(1, 8);

                                                    // SEI NAL unit.
                                                    bw.SetBits(6, 8);
                                                    if (MVC)
                                                    {
                                                        bw.SetBits(37, 8);
                                                        bw.ReserveSize("mvc_size", 1);
                                                        bw.SetBits(192, 8);
                                                        bw.SetBits(16, 8);
                                                    }
                                                    // Picture timing SEI — 1
                                                    bw.SetBits(1, 8);
                                                    bw.ReserveSize("size", 1);
                                                    // Same rule as in the SEI branch: dts_offset before
                                                    // the reset below. A GOP's first frame carries its
                                                    // distance from the previous GOP start.
                                                    bw.SetBits(dts_offset, vui_parameters.nal_hrd_parameters.cpb_removal_delay_length_minus1 + 1);
                                                    // No original picture timing is available here, so
                                                    // the delay always follows the B-frame count: 0 for
                                                    // B frames and (n + 1) × 2 for an anchor with n B
                                                    // frames after it.
                                                    bw.SetBits(((BAfterCount + 1) * 2), vui_parameters.nal_hrd_parameters.dpb_output_delay_length_minus1 + 1);

                                                    if (vui_parameters == null ?
                                                        correctedFrameInfo.seq_parameter_set.vui_parameter.pic_struct_present_flag :
                                                        vui_parameters.pic_struct_present_flag)
                                                    {
                                                        bw.SetBits(0, 5); // pic_struct (frame) and clock_timestamp_flag.
                                                    }

                                                    bw.RbspTrailingBits();
                                                    bw.WriteSize("size");
                                                    if (MVC)
                                                    {
                                                        bw.WriteSize("mvc_size");
                                                    }
                                                    bw.SetBits(0x80, 8);
                                                    byte[] sbuf = Add003(bw.GetBuffer());
                                                    mse.Write(sbuf, 0, sbuf.Length);

                                                    if (MVC)
                                                    {
                                                        // Adds the offset metadata SEI with PTS 0 and the
                                                        // number of frames in this GOP as the displayed
                                                        // frame count.
                                                        sbuf = Add003(GetClearSeiWithOffsetMetadata(
                                                            GetFrameRate(vui_parameters), 0, GOPFramesCount));
                                                        mse.Write(sbuf, 0, sbuf.Length);
                                                    }
                                                }
                                            }
                                            // Resetting after both SEIs are written makes the
                                            // following frames count from this GOP start.
                                            if (GOPstart && dts_offset != 0)
                                            {
                                                dts_offset = 0;
                                            }
                                        }
                                    }
                                }
                                // The slice itself is never changed.
                                ms.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                mse.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                break;

                            // Other types, including data partitions, type 24 units and
                            // end-of-sequence or end-of-stream units, are copied unchanged to both
                            // streams.
                            default:
                                ms.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                mse.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                                break;
                        }
                    }
                    // Built whatever the decision, so the original bytes are always available.
                    correctedFrameInfo.inArray = ms.ToArray();
                    // Frames that need no correction, when correctInAnyCase is false, are written
                    // with their original bytes even if SEIs were generated into mse.
                    correctedFrameInfo.correctedArray = (correctedFrameInfo.needCorrect || correctInAnyCase) ? mse.ToArray() : correctedFrameInfo.inArray;
                    #endregion

                    return correctedFrameInfo;
                }

                /// <summary>
                /// Presents until the first MVC scalable nesting SEI with picture timing is written.
                /// </summary>
                private bool first_mvc_time = true;

                /// <summary>
                /// Concatenates the NAL units unchanged.
                /// </summary>
                private byte[] GetCorrected(List<nal_unit> inList, seq_parameter_set_rbsp.vui_parameters vui_parameters)
                {
                    // Joins each unit's original bytes in order, the same bytes that ParseRbspes
                    // collects into inArray.
                    System.IO.MemoryStream msg = new System.IO.MemoryStream();
                    foreach (nal_unit rbsp in inList)
                    {
                        msg.Write(rbsp.inArray, 0, rbsp.inArray.Length);
                    }
                    return msg.ToArray();
                }
                #endregion ParseRbspes.
            }

            /// <summary>
            /// This nested declaration is the type the progress field of video_sequence refers to.
            /// Avc.OnProgress converts to it as a method group because the signatures match.
            /// </summary>
            public delegate void OnProgressDelegate(int value, out bool abort);
        }
    }
}
