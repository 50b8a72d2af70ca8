"""Stand-in for Irodori-TTS's inference runtime, for running the program's worker where the real
model can't be had. It loads no model and clones no voice: each character of the text becomes a
short tone whose pitch comes from the character, and punctuation and spaces become silence, so the
audio follows the text. Only the members the worker calls; Python's standard library only.
"""
import math
import struct
import wave
from dataclasses import dataclass

SAMPLE_RATE = 24000
CHARACTER_SECONDS = 0.12
SILENT_CHARACTERS = "、。！？!?,. 　"


@dataclass
class RuntimeKey:
    checkpoint: str
    model_device: str = "cpu"
    codec_repo: str = ""


@dataclass
class SamplingRequest:
    text: str
    ref_wav: str = ""
    caption: str = None
    seconds: float = 30.0


@dataclass
class SamplingResult:
    audio: list  # channels x samples, each in -1..1
    sample_rate: int


class InferenceRuntime:
    def __init__(self, key):
        self.key = key

    @classmethod
    def from_key(cls, key):
        # Missing files fail here, as the real load would.
        for path in (key.checkpoint, key.codec_repo):
            open(path, "rb").close()
        return cls(key)

    def synthesize(self, request, log_fn=print):
        # A reference that is not a WAV file fails here, as the real voice encoder would.
        with wave.open(request.ref_wav, "rb"):
            pass
        characters = request.text[:int(request.seconds / CHARACTER_SECONDS)]
        log_fn(f"stand-in: {len(characters)} characters")
        length = int(SAMPLE_RATE * CHARACTER_SECONDS)
        samples = []
        for character in characters:
            if character in SILENT_CHARACTERS:
                samples.extend([0.0] * length)
                continue
            frequency = 180 + (ord(character) % 48) * 10
            samples.extend(0.3 * math.sin(2 * math.pi * frequency * i / SAMPLE_RATE) for i in range(length))
        return SamplingResult([samples], SAMPLE_RATE)


def save_wav(path, audio, sample_rate):
    with wave.open(path, "wb") as output:
        output.setnchannels(len(audio))
        output.setsampwidth(2)
        output.setframerate(sample_rate)
        output.writeframes(b"".join(
            struct.pack("<h", round(max(-1.0, min(1.0, value)) * 32767)) for frame in zip(*audio) for value in frame))
