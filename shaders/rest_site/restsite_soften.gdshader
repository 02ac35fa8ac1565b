// Softens the rest-site composite: a small blur, a touch of sharpening back, then brightness.
shader_type canvas_item;

uniform float soften_amount = 0.35;
uniform float sharpen_amount = 0.08;
uniform float sample_radius = 1.6;
uniform float brightness = 1.0;

void fragment() {
	vec2 offset = TEXTURE_PIXEL_SIZE * sample_radius;
	vec4 center = texture(TEXTURE, UV);
	vec4 blur = (texture(TEXTURE, UV + vec2(offset.x, 0.0)) + texture(TEXTURE, UV - vec2(offset.x, 0.0))
		+ texture(TEXTURE, UV + vec2(0.0, offset.y)) + texture(TEXTURE, UV - vec2(0.0, offset.y))) * 0.25;
	vec4 color = mix(center, blur, soften_amount);
	color.rgb += (center.rgb - blur.rgb) * sharpen_amount;
	COLOR = vec4(color.rgb * brightness, color.a);
}
