// Lights the glow layer where its texture is opaque, pulsing while pulse_amount is above zero.
shader_type canvas_item;

uniform vec4 glow_color : source_color = vec4(0.72, 1.0, 0.46, 0.52);
uniform float glow_intensity = 1.34;
uniform float base_strength = 0.28;
uniform float pulse_amount = 1.0;
uniform float layer_brightness = 1.0;

void fragment() {
	vec4 tex = texture(TEXTURE, UV);
	float pulse = 1.0 + pulse_amount * 0.25 * sin(TIME * 2.0);
	vec3 glow = glow_color.rgb * glow_color.a * glow_intensity * pulse;
	COLOR = vec4((tex.rgb * base_strength + glow * tex.a) * layer_brightness, tex.a);
}
