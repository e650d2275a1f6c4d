using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BDStructure
{
	//
	// Turns one MPEG-TS file into the disc's stream BDMV\STREAM\NNNNN.m2ts, its clip info
	// BDMV\CLIPINF\NNNNN.clpi and its playlist BDMV\PLAYLIST\NNNNN.mpls, on its own thread
	//
	public class BDStructureManager
	{
		private const int PACKET = 188;
		// Source packets are written in aligned units of 32 (6144 bytes).
		private const int ALIGNED_UNIT = 32;
		// 48 Mbit/s, the highest rate of a disc's transport stream, in bytes per second.
		private const uint TS_RECORDING_RATE = 6000000;
		// Integer frame rates at the index of their Blu-ray frame-rate code.
		private static readonly int[] FRAME_RATES = { -1, 23, 24, 25, 29, -1, 50, 59 };

		private string m_s_filename;
		private string m_s_name;
		private string m_s_bdmvPath;
		private long m_i_chapterPeriod; // 45 kHz ticks
		private int m_i_framerate;
		private uint m_i_duration;      // seconds
		private volatile int m_i_progress;
		private volatile bool m_b_cancel;
		private BDState m_error = BDState.FM_OK;

		// Read from the stream by the first pass
		private int m_i_pmtPid = -1;
		private int m_i_pcrPid = -1;
		private int m_i_videoPid = -1;
		private List<int[]> m_a_streams = new List<int[]>();    // PID, stream type; video first
		private List<long[]> m_a_pcrs = new List<long[]>();     // packet number, PCR in 27 MHz ticks
		internal List<EpElement> m_a_entryPoints = new List<EpElement>();
		private long m_i_startPts = long.MaxValue;
		private long m_i_endPts = -1;

		/// <summary>
		/// Starts the work on its own thread. chapterMinutes is the chapter period in whole minutes.
		/// </summary>
		public BDStructureManager(string filename, string chapterMinutes, int outputIndex, string outputPath, int framerate, uint durationSeconds)
		{
			m_s_filename = filename;
			m_i_chapterPeriod = long.Parse(chapterMinutes) * 60 * 45000;
			m_s_name = outputIndex.ToString("D5");
			m_s_bdmvPath = Path.Combine(outputPath, "BDMV");
			m_i_framerate = framerate;
			m_i_duration = durationSeconds;
			m_i_progress = 0;
			new Thread(Work).Start();
		}

		/// <summary>
		/// 0 to 100 while it works, -1 once it is done, has failed or was cancelled.
		/// </summary>
		public int getProgress()
		{
			return m_i_progress;
		}

		public void cancel()
		{
			m_b_cancel = true;
		}

		public BDState getError()
		{
			return m_error;
		}

		private void Work()
		{
			try
			{
				foreach (string folder in new[] { "STREAM", "CLIPINF", "PLAYLIST", "JAR", "BDJO" })
					Directory.CreateDirectory(Path.Combine(m_s_bdmvPath, folder));
				if (!ReadStream())
					return;
				if (m_i_videoPid < 0 || m_a_pcrs.Count == 0 || m_i_endPts < 0)
				{
					m_error = BDState.FM_ERROR;
					return;
				}
				uint packets = WriteStream();
				if (m_b_cancel)
					return;
				File.WriteAllBytes(Path.Combine(m_s_bdmvPath, "CLIPINF", m_s_name + ".clpi"), ClipInfo(packets));
				File.WriteAllBytes(Path.Combine(m_s_bdmvPath, "PLAYLIST", m_s_name + ".mpls"), PlayList());
			}
			catch (IOException)
			{
				m_error = BDState.FM_ERROR_PATH;
			}
			catch (Exception)
			{
				m_error = BDState.FM_ERROR;
			}
			finally
			{
				m_i_progress = -1;
			}
		}

		/// <summary>
		/// First pass: programs, PCRs, presentation times and entry points. False when the input
		/// can't be read or the work was cancelled.
		/// </summary>
		private bool ReadStream()
		{
			FileStream input;
			try
			{
				input = File.OpenRead(m_s_filename);
			}
			catch (IOException)
			{
				m_error = BDState.CAN_NOT_OPEN_FILE;
				return false;
			}
			using (input)
			{
				byte[] packet = new byte[PACKET];
				long total = Math.Max(1, input.Length / PACKET);
				long pendingPts = -1; // PTS of a video PES whose first slice is not found yet
				uint pendingSpn = 0;
				for (uint n = 0; input.Read(packet, 0, PACKET) == PACKET; n++)
				{
					if (m_b_cancel)
						return false;
					m_i_progress = (int)(n * 50 / total);
					int pid = ((packet[1] & 0x1F) << 8) | packet[2];
					bool unitStart = (packet[1] & 0x40) != 0;
					bool randomAccess = false;
					int offset = 4;
					if ((packet[3] & 0x20) != 0)
					{
						if (packet[4] > 0)
						{
							randomAccess = (packet[5] & 0x40) != 0;
							if ((packet[5] & 0x10) != 0 && pid == m_i_pcrPid)
								m_a_pcrs.Add(new long[] { n, ((long)packet[6] << 25 | (long)packet[7] << 17 | (long)packet[8] << 9 | (long)packet[9] << 1 | (long)packet[10] >> 7) * 300 + ((packet[10] & 1) << 8 | packet[11]) });
						}
						offset = 5 + packet[4];
					}
					if ((packet[3] & 0x10) == 0 || offset >= PACKET)
						continue;

					if (unitStart && pid == 0 && m_i_pmtPid < 0)
					{
						// First program of the PAT
						int section = offset + 1 + packet[offset];
						m_i_pmtPid = ((packet[section + 10] & 0x1F) << 8) | packet[section + 11];
					}
					else if (unitStart && pid == m_i_pmtPid && m_a_streams.Count == 0)
						ReadProgramMap(packet, offset + 1 + packet[offset]);
					else if (pid == m_i_videoPid)
					{
						if (unitStart && packet[offset] == 0 && packet[offset + 1] == 0 && packet[offset + 2] == 1 && (packet[offset + 7] & 0x80) != 0)
						{
							pendingPts = ReadPts(packet, offset + 9);
							pendingSpn = n;
							m_i_startPts = Math.Min(m_i_startPts, pendingPts);
							m_i_endPts = Math.Max(m_i_endPts, pendingPts);
							offset += 9 + packet[offset + 8];
						}
						if (pendingPts >= 0)
						{
							int slice = unitStart && randomAccess ? 1 : FindSlice(packet, offset);
							if (slice == 1)
								m_a_entryPoints.Add(new EpElement(pendingPts, pendingSpn));
							if (slice >= 0)
								pendingPts = -1;
						}
					}
				}
			}
			return !m_b_cancel;
		}

		private void ReadProgramMap(byte[] packet, int section)
		{
			int end = Math.Min(PACKET, section + 3 + (((packet[section + 1] & 0x0F) << 8) | packet[section + 2]) - 4);
			m_i_pcrPid = ((packet[section + 8] & 0x1F) << 8) | packet[section + 9];
			for (int i = section + 12 + (((packet[section + 10] & 0x0F) << 8) | packet[section + 11]); i + 5 <= end; i += 5 + (((packet[i + 3] & 0x0F) << 8) | packet[i + 4]))
			{
				int pid = ((packet[i + 1] & 0x1F) << 8) | packet[i + 2];
				if (IsVideo(packet[i]) && m_i_videoPid < 0)
				{
					m_i_videoPid = pid;
					m_a_streams.Insert(0, new int[] { pid, packet[i] });
				}
				else
					m_a_streams.Add(new int[] { pid, packet[i] });
			}
		}

		private static bool IsVideo(int streamType)
		{
			return streamType == 0x01 || streamType == 0x02 || streamType == 0x1B || streamType == 0xEA;
		}

		private static long ReadPts(byte[] data, int i)
		{
			return ((long)(data[i] & 0x0E) << 29) | ((long)data[i + 1] << 22) | ((long)(data[i + 2] & 0xFE) << 14) | ((long)data[i + 3] << 7) | ((long)data[i + 4] >> 1);
		}

		/// <summary>
		/// 1 when the first H.264 slice in the payload from offset is an IDR slice, 0 when it is
		/// another slice, -1 when the payload holds no slice.
		/// </summary>
		private static int FindSlice(byte[] packet, int offset)
		{
			for (int i = offset; i + 3 < PACKET; i++)
			{
				if (packet[i] != 0 || packet[i + 1] != 0 || packet[i + 2] != 1)
					continue;
				int type = packet[i + 3] & 0x1F;
				if (type == 5)
					return 1;
				if (type == 1)
					return 0;
			}
			return -1;
		}

		/// <summary>
		/// Second pass: writes each packet with a 4-byte header holding its arrival time stamp, taken
		/// from the PCRs before and after it, then pads to a whole aligned unit. Returns the number of
		/// source packets.
		/// </summary>
		private uint WriteStream()
		{
			using (FileStream input = File.OpenRead(m_s_filename))
			using (FileStream output = File.Create(Path.Combine(m_s_bdmvPath, "STREAM", m_s_name + ".m2ts")))
			{
				byte[] packet = new byte[4 + PACKET];
				long total = Math.Max(1, input.Length / PACKET);
				int pcr = 0;
				uint n = 0;
				for (; input.Read(packet, 4, PACKET) == PACKET || n % ALIGNED_UNIT != 0; n++)
				{
					if (m_b_cancel)
						return n;
					if (n >= total)
					{
						// Null packet
						packet[4] = 0x47;
						packet[5] = 0x1F;
						packet[6] = 0xFF;
						packet[7] = 0x10;
						for (int i = 8; i < packet.Length; i++)
							packet[i] = 0xFF;
					}
					while (pcr + 2 < m_a_pcrs.Count && m_a_pcrs[pcr + 1][0] <= n)
						pcr++;
					long[] before = m_a_pcrs[pcr];
					long[] after = m_a_pcrs[Math.Min(pcr + 1, m_a_pcrs.Count - 1)];
					long arrival = before[1];
					if (after[0] != before[0])
						arrival += (Math.Min(n, total - 1) - before[0]) * (after[1] - before[1]) / (after[0] - before[0]);
					arrival &= 0x3FFFFFFF;
					packet[0] = (byte)(arrival >> 24);
					packet[1] = (byte)(arrival >> 16);
					packet[2] = (byte)(arrival >> 8);
					packet[3] = (byte)arrival;
					output.Write(packet, 0, packet.Length);
					m_i_progress = 50 + (int)(Math.Min(n, total) * 50 / total);
				}
				return n;
			}
		}

		/// <summary>
		/// Appends value as size big-endian bytes.
		/// </summary>
		private static void Put(List<byte> data, long value, int size)
		{
			for (int i = size - 1; i >= 0; i--)
				data.Add((byte)(value >> (8 * i)));
		}

		/// <summary>
		/// Appends block after its length in size bytes.
		/// </summary>
		private static void PutBlock(List<byte> data, List<byte> block, int size)
		{
			Put(data, block.Count, size);
			data.AddRange(block);
		}

		/// <summary>
		/// Coding type and attributes of a stream, as clip info and playlist hold them: H.264 1080
		/// lines 16:9 at the frame rate, or stereo audio at 48 kHz.
		/// </summary>
		private List<byte> CodingInfo(int streamType)
		{
			List<byte> info = new List<byte> { (byte)streamType };
			if (IsVideo(streamType))
				info.AddRange(new byte[] { (byte)(0x60 | Math.Max(0, Array.IndexOf(FRAME_RATES, m_i_framerate))), 0x30, 0, 0 });
			else
				info.AddRange(new byte[] { 0x31, (byte)'u', (byte)'n', (byte)'d' });
			return info;
		}

		/// <summary>
		/// End of the last video frame, in 45 kHz ticks.
		/// </summary>
		private long PresentationEnd
		{
			get { return (m_i_endPts + 90000 / Math.Max(1, m_i_framerate)) / 2; }
		}

		private byte[] ClipInfo(uint packets)
		{
			List<byte> clip = new List<byte>();
			Put(clip, 0x0101, 4);   // clip stream type 1, application type 1 (movie)
			Put(clip, 0, 4);
			Put(clip, TS_RECORDING_RATE, 4);
			Put(clip, packets, 4);
			clip.AddRange(new byte[128]);
			List<byte> tsType = new List<byte> { 0x80 };
			tsType.AddRange(Encoding.ASCII.GetBytes("HDMV"));
			tsType.AddRange(new byte[25]);
			PutBlock(clip, tsType, 2);

			List<byte> sequence = new List<byte>();
			Put(sequence, 1, 2);    // one ATC sequence
			Put(sequence, 0, 4);
			Put(sequence, 0x0100, 2);   // one STC sequence
			Put(sequence, m_i_pcrPid, 2);
			Put(sequence, 0, 4);
			Put(sequence, m_i_startPts / 2, 4);
			Put(sequence, PresentationEnd, 4);

			List<byte> program = new List<byte>();
			Put(program, 1, 2);     // one program
			Put(program, 0, 4);
			Put(program, m_i_pmtPid, 2);
			Put(program, m_a_streams.Count << 8, 2);
			foreach (int[] stream in m_a_streams)
			{
				Put(program, stream[0], 2);
				PutBlock(program, CodingInfo(stream[1]), 1);
			}

			// EP map of the video PID: a coarse entry wherever the upper bits of PTS or SPN change,
			// and a fine entry for every entry point.
			List<byte> coarse = new List<byte>();
			List<byte> fine = new List<byte>();
			for (int i = 0; i < m_a_entryPoints.Count; i++)
			{
				EpElement ep = m_a_entryPoints[i];
				if (i == 0 || ep.PTS >> 19 != m_a_entryPoints[i - 1].PTS >> 19 || ep.SPN >> 17 != m_a_entryPoints[i - 1].SPN >> 17)
				{
					Put(coarse, (long)i << 14 | ((ep.PTS >> 19) & 0x3FFF), 4);
					Put(coarse, ep.SPN, 4);
				}
				Put(fine, 1L << 28 | ((ep.PTS >> 9) & 0x7FF) << 17 | (ep.SPN & 0x1FFFF), 4);
			}
			List<byte> cpi = new List<byte>();
			Put(cpi, 1, 2);         // CPI type: EP map
			Put(cpi, 1, 2);         // one stream PID
			Put(cpi, m_i_videoPid, 2);
			Put(cpi, 1L << 34 | (long)(coarse.Count / 8) << 18 | (long)m_a_entryPoints.Count, 6);
			Put(cpi, 14, 4);
			Put(cpi, 4 + coarse.Count, 4);
			cpi.AddRange(coarse);
			cpi.AddRange(fine);

			List<byte> file = new List<byte>(Encoding.ASCII.GetBytes("HDMV0200"));
			int sequenceStart = 40 + 4 + clip.Count;
			int programStart = sequenceStart + 4 + sequence.Count;
			int cpiStart = programStart + 4 + program.Count;
			foreach (int address in new[] { sequenceStart, programStart, cpiStart, cpiStart + 4 + cpi.Count, 0 })
				Put(file, address, 4);
			file.AddRange(new byte[12]);
			PutBlock(file, clip, 4);
			PutBlock(file, sequence, 4);
			PutBlock(file, program, 4);
			PutBlock(file, cpi, 4);
			Put(file, 0, 4);        // no clip marks
			return file.ToArray();
		}

		private byte[] PlayList()
		{
			long inTime = m_i_startPts / 2;
			List<byte> appInfo = new List<byte>();
			Put(appInfo, 0x010000, 4);  // sequential playback
			appInfo.AddRange(new byte[10]);

			List<byte> stn = new List<byte>();
			int videos = m_a_streams.Count(stream => IsVideo(stream[1]));
			Put(stn, 0, 2);
			Put(stn, videos, 1);
			Put(stn, m_a_streams.Count - videos, 1);
			stn.AddRange(new byte[10]);
			foreach (int[] stream in m_a_streams)
			{
				List<byte> entry = new List<byte> { 1 };    // a stream of the play item's clip
				Put(entry, stream[0], 2);
				entry.AddRange(new byte[6]);
				PutBlock(stn, entry, 1);
				PutBlock(stn, CodingInfo(stream[1]), 1);
			}

			List<byte> item = new List<byte>(Encoding.ASCII.GetBytes(m_s_name + "M2TS"));
			Put(item, 1, 2);        // connection condition 1
			Put(item, 0, 1);
			Put(item, inTime, 4);
			Put(item, PresentationEnd, 4);
			item.AddRange(new byte[12]);
			PutBlock(item, stn, 2);
			List<byte> playList = new List<byte>();
			Put(playList, 0, 2);
			Put(playList, 1, 2);    // one play item
			Put(playList, 0, 2);    // no sub paths
			PutBlock(playList, item, 2);

			// An entry mark at the start and one every chapter period after it
			List<byte> marks = new List<byte>();
			List<long> times = new List<long> { 0 };
			for (long time = m_i_chapterPeriod; m_i_chapterPeriod > 0 && time < m_i_duration * 45000L; time += m_i_chapterPeriod)
				times.Add(time);
			Put(marks, times.Count, 2);
			foreach (long time in times)
			{
				Put(marks, 0x010000, 4);    // entry mark of play item 0
				Put(marks, inTime + time, 4);
				Put(marks, 0xFFFF, 2);
				Put(marks, 0, 4);
			}

			List<byte> file = new List<byte>(Encoding.ASCII.GetBytes("MPLS0200"));
			int playListStart = 40 + 4 + appInfo.Count;
			Put(file, playListStart, 4);
			Put(file, playListStart + 4 + playList.Count, 4);
			Put(file, 0, 4);
			file.AddRange(new byte[20]);
			PutBlock(file, appInfo, 4);
			PutBlock(file, playList, 4);
			PutBlock(file, marks, 4);
			return file.ToArray();
		}
	}
}
