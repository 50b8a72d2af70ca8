"""Stand-in for the Irodori-TTS package: only the inference_runtime module the worker uses."""
