/*
 * Stand-in for the sound card: an ALSA output device ("type capture" in stubs/asound.conf) that
 * appends every sample it is given, as it is given, to the file that $CAPTURE_SOUND names, and
 * counts it as played at once. A run can then tell from the file's size that a cue was played.
 */
#include <alsa/asoundlib.h>
#include <alsa/pcm_external.h>
#include <fcntl.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct {
	snd_pcm_ioplug_t io;
	int fd;
	snd_pcm_uframes_t played;
} card_t;

static int start(snd_pcm_ioplug_t *io) { return 0; }
static int stop(snd_pcm_ioplug_t *io) { return 0; }

static snd_pcm_sframes_t pointer(snd_pcm_ioplug_t *io) {
	return ((card_t *)io->private_data)->played % io->buffer_size;
}

static snd_pcm_sframes_t transfer(snd_pcm_ioplug_t *io, const snd_pcm_channel_area_t *areas,
	snd_pcm_uframes_t offset, snd_pcm_uframes_t size) {
	card_t *card = io->private_data;
	const char *samples = (const char *)areas->addr + (areas->first + areas->step * offset) / 8;
	if (write(card->fd, samples, snd_pcm_frames_to_bytes(io->pcm, size)) < 0) return -errno;
	card->played += size;
	return size;
}

static int shut(snd_pcm_ioplug_t *io) {
	card_t *card = io->private_data;
	close(card->fd);
	free(card);
	return 0;
}

static const snd_pcm_ioplug_callback_t callbacks = {
	.start = start, .stop = stop, .pointer = pointer, .transfer = transfer, .close = shut };

SND_PCM_PLUGIN_DEFINE_FUNC(capture) {
	static const unsigned int access[] = { SND_PCM_ACCESS_RW_INTERLEAVED };
	static const unsigned int formats[] = { SND_PCM_FORMAT_S16_LE };
	const char *path = getenv("CAPTURE_SOUND");
	card_t *card;
	int err;
	if (stream != SND_PCM_STREAM_PLAYBACK) return -EINVAL;
	card = calloc(1, sizeof *card);
	card->fd = open(path ? path : "/tmp/capture.raw", O_WRONLY | O_CREAT | O_APPEND, 0644);
	card->io.version = SND_PCM_IOPLUG_VERSION;
	card->io.name = "Ranger Capture sound card stand-in";
	card->io.callback = &callbacks;
	card->io.private_data = card;
	card->io.poll_fd = card->fd;            /* a file is always ready to take more */
	card->io.poll_events = POLLOUT;
	if (card->fd < 0) {
		free(card);
		return -errno;
	}
	if ((err = snd_pcm_ioplug_create(&card->io, name, stream, mode)) < 0) {
		close(card->fd);
		free(card);
		return err;
	}
	snd_pcm_ioplug_set_param_list(&card->io, SND_PCM_IOPLUG_HW_ACCESS, 1, access);
	snd_pcm_ioplug_set_param_list(&card->io, SND_PCM_IOPLUG_HW_FORMAT, 1, formats);
	snd_pcm_ioplug_set_param_minmax(&card->io, SND_PCM_IOPLUG_HW_CHANNELS, 1, 2);
	snd_pcm_ioplug_set_param_minmax(&card->io, SND_PCM_IOPLUG_HW_RATE, 8000, 48000);
	snd_pcm_ioplug_set_param_minmax(&card->io, SND_PCM_IOPLUG_HW_PERIOD_BYTES, 64, 1 << 16);
	snd_pcm_ioplug_set_param_minmax(&card->io, SND_PCM_IOPLUG_HW_PERIODS, 2, 64);
	*pcmp = card->io.pcm;
	return 0;
}

SND_PCM_PLUGIN_SYMBOL(capture);
