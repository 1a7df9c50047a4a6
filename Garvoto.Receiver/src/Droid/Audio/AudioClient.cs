/*
 * Coordinates playback and recording on the receiver. SetAudioUnit builds the audio channel and
 * routes every packet it raises into AudioRender. PlayAudio then chooses a streamer port and
 * starts the channel before the render, and StopAudio stops the render and then the channel.
 * Recording runs on its own path: StartRecordAudio asks ServerFinder to select the floor channel
 * with a random source id, opens a UdpSocketOut, and sends each recorded packet as a datagram to
 * the given address until StopRecordAudio is called. If SetAudioUnit has not run first, PlayAudio
 * returns an exception string.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid.Utils;

namespace Garvoto.Receiver.Droid.Audio
{
    public class AudioClient : IDisposable
    {
        private readonly MainActivity _activity;
        private readonly AudioRender _render;
        private readonly AudioRecordGarvoto _recorder;

        private AudioChannel _audioChannel;
        private UdpSocketOut _audioChannelRecorder;

        public AudioRender GetAudioRender => _render;
        public AudioChannel GetAudioChannel => _audioChannel;

        private IPEndPoint _ipAudioChannelRecorder;
        private Random random = new Random();

        public AudioClient()
        {
            _activity = MainActivity.GetInstance();
            _render = new AudioRender();
            _recorder = new AudioRecordGarvoto();
        }

        /// <summary>
        /// Any existing channel is stopped, disposed and cleared first, so a second call never
        /// leaves two channels feeding the render. Only RTPStreaming is built; any other type
        /// returns false and leaves _audioChannel null. Otherwise the result is whether the render
        /// reloaded its codec and buffer.
        /// </summary>
        public bool SetAudioUnit(OutputUnitType type)
        {
            if (_audioChannel != null)
            {
                _audioChannel.StopPlayback();
                _audioChannel.Dispose();
                _audioChannel = null;
            }

            if (type == OutputUnitType.RTPStreaming)
            {
                _audioChannel = new RtpConnectionLiteNetLib();
            }
            else
            {
                return false;
            }

            // A fresh handler is attached to the new instance, so packets reach the render only
            // after this line runs.
            _audioChannel.NewPacket += _audioChannel_NewPacket;
            return _render.ReloadCodecAndBuffer();
        }

        /// <summary>
        /// Returns "" on success or when the render is already playing. Otherwise it returns a
        /// message key, or "ERROR_EXEPTION|" followed by the exception text. The render's own start
        /// result is not returned; it is only logged and stored in the statistics.
        /// </summary>
        public string PlayAudio(int idLanguage)
        {
            try
            {
                if (_render == null || _render.State) return "";

                if (_audioChannel == null)
                    throw new Exception("Error PlayAudio, AudioChannel not defined");

                var info = GarvotoDeviceResources.GetInstance;
                // This is stored before the channel starts because RtpConnectionLiteNetLib.Connect
                // builds its default channel name from IdLanguageSelected.
                info.DeviceInfo.IdLanguageSelected = idLanguage;
                JsClientsPerLanguage language = info.ServerInfo.AvailableLanguages.FirstOrDefault(p => p.IdLanguage == idLanguage);

                bool state = false;

                if (info.ServerInfo.OutChannelUnitType == OutputUnitType.RTPStreaming)
                {
                    // If MainActivity or its ServerFinder is missing, the chain yields null, which
                    // is reported as a streamer lookup error rather than as "no streamers".
                    var streamers = MainActivity.GetInstance()?.ServerFinder?.FindStreamerForLanguage(idLanguage);
                    if (streamers == null) return "SELECT_LANGUAGE_ERRORFINDSTREAMERS";
                    if (!streamers.Any()) return "SELECT_LANGUAGE_NOSTREAMERSAVAILABLE";

                    // Streamers are tried in order, and those with port 0 are skipped. The first
                    // successful StartPlayback ends the loop, and after each failure StopPlayback
                    // resets the channel before the next attempt.
                    foreach (var s in streamers)
                        if (s?.Local?.Port != null && s.Local.Port != 0)
                        {
                            state = _audioChannel.StartPlayback(s.Local.Port);
                            if (state) break;

                            _audioChannel.StopPlayback();
                        }
                } 
                else
                    return "SELECT_LANGUAGE_CONFIGERROR";

                // This is reached when no streamer had a usable port or every start failed.
                if (!state)
                    return "SELECT_LANGUAGE_NOSTREAMERSAVAILABLE";

                state = _render.StartPlaying();

                // Listening state and language are written only when a statistics object is
                // available.
                StatisticsDevice sd = _activity?.MeasurementsGarvoto?.GetValues(true);
                if (sd != null) sd.ListeningState = state;
                if (sd != null) sd.IdListeningLanguage = idLanguage;

                BaseLogger.Log($"PlayAudio->State: {state}", "No Info");

                return "";
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "PlayAudio");
                return $"ERROR_EXEPTION|{ex.Message}";
            }
        }

        /// <summary>
        /// Returns false when there is no channel or render, or when the render is not playing.
        /// Once both are stopped it returns true, and the channel's stop result goes only to the
        /// statistics.
        /// </summary>
        public bool StopAudio()
        {
            try
            {
                if (_audioChannel == null || _render == null || !_render.State)
                    return false;

                var info = GarvotoDeviceResources.GetInstance;

                var idLanguage = info.DeviceInfo.IdLanguageSelected;
                // These values are only logged; RtpConnectionLiteNetLib.GetPort always reports 0.
                var port = _audioChannel.GetPort();

                string sendIp = Utils.Utils.GotIp();
                BaseLogger.Log($"PlayAudio Receiver Ip: {sendIp}", "No Info");
                BaseLogger.Log($"PlayAudio Port: {port}", "No Info");

                _render.StopPlaying();

                bool state = _audioChannel.StopPlayback();
                StatisticsDevice sd = _activity?.MeasurementsGarvoto?.GetValues(true);
                if (sd != null) sd.ListeningState = state;

                BaseLogger.Log($"StopAudio->State: {state}", "No Info");

                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "StopAudio");
                return false;
            }
        }

        /// <summary>
        /// For RtpConnectionLiteNetLib this runs from NewMessage, which is called while the
        /// background polling task runs PollEvents, not on the UI thread.
        /// </summary>
        private void _audioChannel_NewPacket(object sender, byte[] e)
        {
            _render?.AddPacket(e);
        }

        /// <summary>
        /// On success returns the random source id (2 to 254). Returns -1 when already recording,
        /// when floor selection is refused or when recording does not start, and -255 on an
        /// exception.
        /// </summary>
        public int StartRecordAudio(string ip, int portFloor)
        {
            try
            {
                if (_recorder == null || _recorder.StateRecorder)
                    return -1;

                // The same id is passed to ServerFinder and to the recorder, so the floor
                // selection and the outgoing packets carry matching source ids.
                byte idSource = (byte)random.Next(2, 255);
                if (!_activity.ServerFinder.SelectPlayerAsFloorChannel(idSource, portFloor))
                    return -1;

                // The socket object is kept between recordings, but the destination endpoint is
                // rebuilt on every start.
                if (_audioChannelRecorder == null)
                {
                    _audioChannelRecorder = new UdpSocketOut();
                }
                // An unparsable ip throws here and ends in the -255 return.
                _ipAudioChannelRecorder = new IPEndPoint(IPAddress.Parse(ip), portFloor);

                // The argument only sets the address family, because UdpSocketOut.Start creates
                // the socket without binding it.
                bool state = _audioChannelRecorder.Start(0);

                if (state)
                {
                    // Added on every start and removed in StopRecordAudio, so each start needs a
                    // matching stop; a start whose recorder does not start removes it at once.
                    _recorder.NewAudioPacket += _recorder_NewAudioPacket;

                    _recorder.setSourceId(idSource);
                    state = _recorder.StartAudioRecord();
                    if (!state)
                    {
                        _recorder.NewAudioPacket -= _recorder_NewAudioPacket;
                        _audioChannelRecorder.Stop();
                    }
                }

                BaseLogger.Log($"StartRecordAudio->State: {state}", "No Info");

                return state ? idSource : -1;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "StartRecordAudio");
                return -255;
            }
        }

        /// <summary>
        /// Each recorded buffer is sent whole as one datagram to the endpoint set in
        /// StartRecordAudio.
        /// </summary>
        private void _recorder_NewAudioPacket(byte[] data, int length)
        {
            _audioChannelRecorder?.Send(_ipAudioChannelRecorder, data);
        }

        /// <summary>
        /// Returns false before the first recording has created the socket. Returns true when
        /// nothing is recording, and true after stopping, whatever the stop results; those are only
        /// logged.
        /// </summary>
        public bool StopRecordAudio()
        {
            try
            {
                if (_audioChannelRecorder == null || _recorder == null)
                    return false;

                if (!_recorder.StateRecorder)
                    return true;

                _recorder.NewAudioPacket -= _recorder_NewAudioPacket;

                bool state = _recorder.StopAudioRecord();
                state &= _audioChannelRecorder.Stop();

                BaseLogger.Log($"StopRecordAudio->State: {state}", "No Info");
                
                return true;
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "StopRecordAudio");
                return false;
            }
        }


        /// <summary>
        /// The reason code is always logged, and the message and stack trace only when an exception
        /// came with it.
        /// </summary>
        private void _recorder_StopRecording(int iReason, Exception exReason)
        {
            Console.WriteLine($"APP1->StopRecording: Reason Code:{iReason}");

            if (exReason == null) return;

            Console.WriteLine("APP1->StopRecording: Exception: " + exReason.Message);
            exReason.PrintStackTrace2(false);
        }


        /// <summary>
        /// The channel is stopped before it is disposed. The recorder's handlers are removed before
        /// the recorder is disposed, and the send socket is closed and its references cleared so
        /// nothing can be sent afterwards.
        /// </summary>
        public void Dispose()
        {
            Console.WriteLine("APP1->AudioClient Dispose");
            if (_render != null)
                _render?.Dispose();

            if (_audioChannel != null)
            {
                _audioChannel.StopPlayback();
                _audioChannel.Dispose();
            }

            if (_recorder != null)
            {
                _recorder.NewAudioPacket -= _recorder_NewAudioPacket;
                _recorder.StopRecording -= _recorder_StopRecording;
                _recorder?.Dispose();
            }

            if (_audioChannelRecorder != null)
            {
                _audioChannelRecorder.Stop();
                _audioChannelRecorder.Dispose();
                _audioChannelRecorder = null;
                _ipAudioChannelRecorder = null;
            }
        }
    }
}
